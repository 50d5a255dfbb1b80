/*
 * Declares an exception type that adds no state; each constructor passes its arguments unchanged
 * to the matching Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace GalteMex.SoftTokens.Website.Intranet
{
    public class NoDeploymentOptionsException : Exception 
    {

        public NoDeploymentOptionsException()
            : base()
        {
        }

        public NoDeploymentOptionsException(string msg)
            : base(msg)
        {
        }

        public NoDeploymentOptionsException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }

        /// <summary>
        /// Restores the exception from serialized data using only the base constructor.
        /// </summary>
        public NoDeploymentOptionsException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
