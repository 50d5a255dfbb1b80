/*
 * Holds site-wide settings and the Key Encryption Key used to build per-request contexts. Settings
 * are fixed by the constructor. The key, customer id and provisioning flag come through a
 * SoftTokenGenerator and are refreshed on each MakeRequestContext call. A refresh compares
 * directory update sequence numbers with the last ones seen, so the key and licence are reloaded
 * only when they change. A failed refresh is retried once with a fresh generator before its error
 * is mapped to a more specific exception.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Security.Cryptography;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using GalteMex.SoftTokens.Hosted;
using System.Diagnostics;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;

namespace GalteMex.SoftTokens.Intranet {
	public class GlobalContext : IGlobalContext, IDisposable {
		/// <summary>
		/// These are the update sequence numbers of the key and licence as last loaded. Zero forces
		/// the next refresh to reload both whenever the directory value is above zero.
		/// </summary>
		private long _lastKekUsnChanged;
		private long _lastLicenseUsnChanged;

		internal TripleDESCryptoServiceProvider KEK { get; private set; }
		internal bool UsingDemoKEK { get; private set; }
		internal string CustomerId { get; private set; }
		internal bool AllowProvisioning { get; private set; }
		public bool softAssignAvailable { get; private set; }
		public bool hardAssignAvailable { get; private set; }
		public bool emailDeliveryAvailable { get; private set; }
		public bool userManageAvailable { get; private set; }
		public bool smsDeliveryAvailable { get; private set; }
		public bool emailEditable { get; private set; }
		public bool mobileNumberEditable { get; private set; }
		public bool usesPIN { get; private set; }
		public bool requiresPIN { get; private set; }
		public bool backHome { get; private set; }
		public bool enableUnassign { get; private set; }
		public bool oldProvisioningAvailable { get; private set; }
		public bool v5ProvisioningAvailable { get; private set; }
		public bool managementEnabled { get; private set; }
		public bool hardTokenEnabled { get; private set; }
		public string proxy { get; private set; }
		public string fullDomain { get; private set; }
		public int passwordValidity { get; private set; }
		public int TokenMaxPinLength { get; private set; }
		public int TokenMinPinLength { get; private set; }
		public bool numericPassword { get; private set; }
		public AuthMode authMode { get; private set; }
		public SoftTokenGenerator Generator { get; private set; }

		public GlobalContext(bool softAssignAvailable, bool hardAssignAvailable, bool manageUserAvailable, bool emailDeliveryAvailable, bool smsDeliveryAvailable, bool emailEditable, bool mobileNumberEditable, bool usesPIN, bool requiresPIN, bool enableUnassign, bool backHome, bool oldProvisioningAvailable, bool v5ProvisioningAvailable, string proxy, bool managementEnabled, bool hardTokenEnabled, string fullDomainL, int passwordValidityI, string authModeS, bool numericPassword, int TokenMaxPinLength, int TokenMinPinLength) {
			this.hardAssignAvailable = hardAssignAvailable;
			this.softAssignAvailable = softAssignAvailable;
			this.userManageAvailable = manageUserAvailable;
			this.emailDeliveryAvailable = emailDeliveryAvailable;
			this.smsDeliveryAvailable = smsDeliveryAvailable;
			this.emailEditable = emailEditable;
			this.mobileNumberEditable = mobileNumberEditable;
			this.usesPIN = usesPIN;
			this.backHome = backHome;
			this.requiresPIN = requiresPIN;
			this.enableUnassign = enableUnassign;
			this.oldProvisioningAvailable = oldProvisioningAvailable;
			this.v5ProvisioningAvailable = v5ProvisioningAvailable;
			this.proxy = proxy;
			this.managementEnabled = managementEnabled;
			this.hardTokenEnabled = hardTokenEnabled;
			this.fullDomain = fullDomainL;
			this.passwordValidity = passwordValidityI;
			this.TokenMaxPinLength = TokenMaxPinLength;
			this.TokenMinPinLength = TokenMinPinLength;
			this.numericPassword = numericPassword;

			// Matching is case-sensitive, so "Token", an unknown name or null all fall back to
			// Domain.
			switch (authModeS) {
				case "domain": authMode = AuthMode.Domain; break;
				case "token": authMode = AuthMode.Token; break;
				case "adaptive": authMode = AuthMode.Adaptive; break;
				case "mixed": authMode = AuthMode.Mixed; break;
				default: authMode = AuthMode.Domain; break;
			}
		}

		public GlobalContext() {
		}

		/// <summary>
		/// The key is refreshed before the RequestContext is built so the context sees the current
		/// KEK and licence state. If the refresh throws, no context is created.
		/// </summary>
		public IRequestContext MakeRequestContext(string cookieVal, HttpApplicationState application) {
			Trace.TraceInformation("Starting refresh");
			this.RefreshKek();
			Trace.TraceInformation("Finished refresh");
			Trace.TraceInformation("Creating context");
			var rc = new RequestContext(this, cookieVal, application);
			Trace.TraceInformation("Created context");
			return (rc);
		}
		/// <summary>
		/// Creates the generator on first use. Returns the lower-cased attribute value, with
		/// "disable" normalised to "disabled". A missing container, a result other than one entry,
		/// an empty value or any read error yields "required".
		/// </summary>
		public string GetPasswordProtectedAttribute() {
			try {
				if (Generator == null) {
					Generator = new SoftTokenGenerator();
				}
			} catch (Exception e) {
				throw e;
			}
			string containerDN = Generator.GetSoftTokenContainerDN();

			if (DirectoryUtils.DoesExist(containerDN, Generator._configSet.Connection)) {
				// A base-scope search with the match-all filter reads only the container entry
				// itself.
				SearchRequest r = new SearchRequest(containerDN,
					"(objectClass=*)", // any value
					SearchScope.Base,
					"galtemexPasswordProtected");

				var container = (SearchResponse)Generator._configSet.Connection.SendRequest(r);
				if (container.Entries.Count == 1) {
					try {
						string val = container.Entries[0].GetSingleStringAttribute("galtemexPasswordProtected");
						val = val.ToLower();
						if (val == "disable")
							val = "disabled";
						return (!val.IsNullOrEmpty()) ? val : "required";
					} catch (Exception) {
						return ("required");
					}
				}
			}
			return ("required");
		}

		public void Dispose() {
			if (this.KEK != null) {
				this.KEK.Clear();
			}
			this.KEK = null;
			// Setting Generator to null means a later refresh builds a new one and resets the
			// stored sequence numbers.
			if (this.Generator != null) {
				this.Generator.Dispose();
			}
			this.Generator = null;
		}

		/// <summary>
		/// The first attempt reuses the current generator, and any failure triggers one retry that
		/// rebuilds it. Only the retry's failures are mapped; types not listed here propagate
		/// unchanged.
		/// </summary>
		private void RefreshKek() {
			try {
				this.RefreshKekInner(false);
			} catch (Exception) {
				try {
					this.RefreshKekInner(true);
				} catch (FailedToMakeLdapConnection e) {
					throw new AdamConnectionError(e);
				} catch (DirectoryOperationException e) {
					throw new KekLoadError(e);
				} catch (ObjectNotFound e) {
					// This exception leaves the method as it is. The sibling
					// UnauthorizedAccessException clause does not catch exceptions thrown from
					// another catch clause.
					throw new UnauthorizedAccessException("caught a ObjectNotFound", e);
				} catch (UnauthorizedAccessException ee) {
					throw new KekLoadError(ee);
				} catch (CryptographicException e) {
					// i.e. did not setg the plaintext KEK on the configuration object. 
					throw new NoKekError(e);
				}
			}
		}

		/// <summary>
		/// Rebuilds the generator when asked or when none exists. It then reloads the key and the
		/// licence state independently, each only when its sequence number has risen.
		/// </summary>
		private void RefreshKekInner(Boolean reconnect) {
			if (reconnect || this.Generator == null) {
				try {
					if (this.Generator != null) {
						this.Generator.Dispose();
					}
				} finally {
					this.Generator = null;
					this._lastKekUsnChanged = 0;
					this._lastLicenseUsnChanged = 0;
				}
				// Note - this can throw its own exceptions, but we catch and handle these higher up...
				try {
					Trace.TraceInformation("Fetching aux data");
					this.Generator = new SoftTokenGenerator();
					Trace.TraceInformation("Fetched aux data");
				} catch (Exception x) {
					// The inner exception is logged when there is one, but the outer exception is
					// rethrown for RefreshKek to classify.
					var ex = x.InnerException != null ? x.InnerException : x;
					Trace.TraceInformation("Exception {0} while fetching aux data: {1}",
						ex.GetType(),
						ex.Message ?? "no description"
					);
					throw x;
				}
			}
			Trace.TraceInformation("Step 1 - current: {0},  last: {1}", this.Generator.KekUsn, this._lastKekUsnChanged);
			// For example, a KekUsn of 5120 against a stored 0 loads the key and stores 5120. A
			// later call that still sees 5120 skips this block and keeps the existing KEK.
			if (this.Generator.KekUsn > this._lastKekUsnChanged) {
				var kekBytes = this.Generator.KekBytes;
				if (kekBytes == null) {
					throw new NoKekError(null);
				}
				this.UsingDemoKEK = SoftTokenGenerator.DemoKEK.BytesEqual(kekBytes);
				this.CustomerId = this.Generator.KekCustomerId;
				var newKek = new TripleDESCryptoServiceProvider();
				Trace.TraceInformation("Loading {0} byte(s)", kekBytes.Length);
				newKek.Key = kekBytes;
				newKek.IV = new byte[newKek.BlockSize / 8];

				System.GC.Collect();

				this._lastKekUsnChanged = this.Generator.KekUsn;
				// The KEK and its sequence number are replaced only after the new provider is set
				// up. If setting the key throws, the previous key stays in place and the next
				// refresh tries again.
				this.KEK = newKek;
			}
			Trace.TraceInformation("Step 2 - current: {0}, last: {1}", this.Generator.LicenseStatusUsn, this._lastLicenseUsnChanged);
			if (this.Generator.LicenseStatusUsn > this._lastLicenseUsnChanged) {
				// Provisioning is allowed unless a licence status exists and is Blocked. A null
				// status counts as allowed.
				this.AllowProvisioning = true;
				Trace.TraceInformation("Step 3 - fetching data");
				LicensingStatus license = this.Generator.LicenseStatus;
				Trace.TraceInformation("Step 3 - fetched data");
				if (license != null && license.State == LicensingStatus.States.Blocked) {
					this.AllowProvisioning = false;
				}
				this._lastLicenseUsnChanged = this.Generator.LicenseStatusUsn;
			}

		}
	}
}
