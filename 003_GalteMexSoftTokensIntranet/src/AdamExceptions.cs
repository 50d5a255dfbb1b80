/*
 * Defines application exceptions for three failures: the ADAM/LDS directory cannot be reached, the
 * Key Encryption Key cannot be read from it, or no key has been imported. Each wraps the
 * lower-level cause as InnerException and is serializable.
 */
using System;
using System.Linq;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.SoftTokens.Intranet {
	[Serializable]
	public class AdamConnectionError : ApplicationException {
		public AdamConnectionError(Exception inner) : base("Unable to connect to ADAM/LDS server", inner) { }
	}

	[Serializable]
	public class KekLoadError : ApplicationException {
		public KekLoadError(Exception inner) : base("Unable to load the Key Encryption Key (KEK) from the ADAM/LDS server. Ensure Application Pool account is in the 'GalteMex Intranet Hosted Mobile Tokens Provisioning Websites' role in the GalteMex configuration partition.", inner) { }
	}

	[Serializable]
	public class NoKekError : ApplicationException {
		public NoKekError(Exception inner) : base("The master secret key for securing data between this website and GalteMex has not been imported.", inner) { }
	}
}
