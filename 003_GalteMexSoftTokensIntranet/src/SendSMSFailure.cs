using System;

namespace GalteMex.SoftTokens.Intranet
{
    /// <summary>
    /// Exception class representing a failure when trying to send
    /// an SMS - most likely the phone number does not exist on
    /// the SMS gateway. Depending on the reason for failure an interface
    /// can choose to display a friendly message to the user (e.g.
    /// check number and try again) or potentially to log it somewhere and
    /// send it to the helpdesk.
    /// </summary>
    [Serializable()]
    public class SendSMSFailure : System.Exception
    {
        /// <summary>
        /// The prefix is added to every message, so callers should pass only the specific reason.
        /// </summary>
        public SendSMSFailure(string message) : base("failed to send an SMS: "+message)
        {
        }
    }
}
