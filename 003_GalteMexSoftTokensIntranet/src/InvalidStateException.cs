using System;

namespace GalteMex.SoftTokens.Intranet
{
	/// <summary>
	/// The site is in a state where the request or the start-up cannot go on.
	/// </summary>
	[Serializable()]
	public class InvalidStateException : System.Exception
	{
		public InvalidStateException(string message) : base(message) { }
	}
}
