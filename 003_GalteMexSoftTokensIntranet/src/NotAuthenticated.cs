/*
 * Exceptions raised when a page is requested before logging in, or before the web application has
 * been configured; each carries a fixed message.
 */
using System;
using System.Security.Permissions;

namespace GalteMex.SoftTokens.Intranet {
	[Serializable()]
	public class NotAuthenticatedException : System.Exception {

		public NotAuthenticatedException() : base("Please log in before attempting to access this page.") { } 
	}

	[Serializable()]
	public class NotConfiguredException : System.Exception {
		public NotConfiguredException() : base("This web application hasn't been configured yet.") { } 
	}
}
