/*
 * Exception type for configuration errors, built from a plain message or a composite format string
 * with arguments.
 */
using System;

namespace GalteMex.SoftTokens.Intranet
{
  [Serializable]
  public class ConfigurationErrorException : Exception
  {
    public ConfigurationErrorException(string msg)
      : base(msg)
    {
    }

    /// <summary>
    /// A placeholder index beyond the supplied args makes string.Format throw FormatException
    /// instead of creating this exception.
    /// </summary>
    public ConfigurationErrorException(string msg, params object[] args)
      : base(string.Format(msg, args))
    {
    }
  }
}
