using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using GalteMex.ActiveDirectory.Library;
using GalteMex.SoftTokens.Hosted.Request;

namespace GalteMex.SoftTokens.Intranet
{
	/// <summary>
	/// The production request context: the signed-in user and his tokens, read from and written to the
	/// directory (the domain for the user, the GalteMex configuration partition for the tokens).
	/// </summary>
	public class RequestContext : IRequestContext
	{
		private readonly GlobalContext global;
		private readonly string userDN;

		/// <summary>
		/// The user comes from the logon cookie's stamp in application state, else from an authenticated
		/// Windows identity; with neither, UserAccountName stays null and the page sends the user to log on.
		/// </summary>
		public RequestContext(GlobalContext global, string cookieVal, HttpApplicationState application)
		{
			this.global = global;
			string user = null;
			var stamp = cookieVal == null ? null : application[cookieVal] as userStamp;
			if (stamp != null) {
				user = stamp.user;
			} else {
				var winId = HttpContext.Current == null ? null : HttpContext.Current.User.Identity as WindowsIdentity;
				if (winId != null && winId.IsAuthenticated) user = winId.Name;
			}
			if (user == null) return;
			user = user.Substring(user.IndexOf('\\') + 1);

			var search = new DirectorySearcher(new DirectoryEntry("LDAP://" + global.fullDomain));
			search.Filter = "(sAMAccountName=" + user.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29") + ")";
			var result = search.FindOne();
			if (result == null) return;
			var entry = result.GetDirectoryEntry();
			userDN = DNOf(entry);
			UserAccountName = Single(entry, "sAMAccountName");
			var sid = entry.Properties["objectSid"].Value;
			UserSID = sid is byte[] ? new SecurityIdentifier((byte[])sid, 0).Value : Convert.ToString(sid);
			UserCommonName = Single(entry, "cn");
			UserDisplayName = Single(entry, "displayName");
			UserEmailAddress = cachedEmailAddress = Single(entry, "mail");
			UserMobileNumber = cachedMobileNumber = Single(entry, "mobile");
			// inetOrgPerson keeps the company in o (organisation).
			CompanyName = Single(entry, "o");
		}

		public string CompanyName { get; private set; }
		public string UserAccountName { get; private set; }
		public string UserSID { get; private set; }
		public string UserCommonName { get; private set; }
		public string UserEmailAddress { get; private set; }
		public string UserMobileNumber { get; private set; }
		public string UserDisplayName { get; private set; }
		public string InitialUserSID { private get; set; }
		public string cachedEmailAddress { get; set; }
		public string cachedMobileNumber { get; set; }

		public bool HasExistingTokens { get { return getTokens().Any(); } }
		public bool UsingDemoKEK { get { return global.UsingDemoKEK; } }
		public bool AllowProvisioning { get { return global.AllowProvisioning; } }

		/// <summary>
		/// No new token is allowed unless the licence allows provisioning.
		/// </summary>
		public bool mobileTokensUnderLimit { get { return global.AllowProvisioning; } }
		public bool desktopTokensUnderLimit { get { return global.AllowProvisioning; } }

		public IEnumerable<IToken> getTokens()
		{
			return userDN == null ? new List<IToken>() : FindTokens("(galtemexAssignedUser=" + userDN + ")", UserAccountName);
		}

		public IEnumerable<IToken> getTokensGroupable()
		{
			return getTokens();
		}

		public List<GroupUserTokens> getUserTokensInGroup(GroupPrincipal parGroupPrincipal)
		{
			var list = new List<GroupUserTokens>();
			var search = new DirectorySearcher(new DirectoryEntry("LDAP://" + global.fullDomain));
			search.Filter = "(&(objectClass=groupOfNames)(cn=" + parGroupPrincipal.Name + "))";
			var group = search.FindOne();
			if (group == null) return list;
			using (var ctx = new PrincipalContext(ContextType.Domain))
				foreach (object member in group.GetDirectoryEntry().Properties["member"]) {
					var entry = new DirectoryEntry("LDAP://" + global.fullDomain + "/" + member);
					var name = Single(entry, "sAMAccountName");
					var user = name == null ? null : UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, name);
					if (user != null) list.Add(new GroupUserTokens { user = user, tokens = FindTokens("(galtemexAssignedUser=" + member + ")", name) });
				}
			return list;
		}

		public bool Unassign(string tokenSerial)
		{
			return Change(tokenSerial, "galtemexAssignedUser", null);
		}

		public bool Disable(string tokenSerial, string reason)
		{
			return Change(tokenSerial, "galtemexDisabled", "TRUE");
		}

		public bool Enable(string tokenSerial)
		{
			return Change(tokenSerial, "galtemexDisabled", "FALSE");
		}

		public bool SetPin(string tokenSerial, string PIN)
		{
			return Change(tokenSerial, "galtemexPin", PIN);
		}

		/// <summary>
		/// The serials of the unassigned hard tokens whose current OTP (one step either side) is the given
		/// one, joined by '|'; null when none matches.
		/// </summary>
		public string FindToken(string tokenString, bool bUnassignedonly = false)
		{
			long step = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30;
			var found = TokenEntries("(&(objectClass=galtemexToken)(!(galtemexAssignedUser=*)))", "cn=Hard Tokens," + ConfigDN)
				.Where(e => e.Properties["galtemexSeed"].Value != null)
				.Where(e => Enumerable.Range(-1, 3).Any(d => GenOTP(FromHex(Single(e, "galtemexSeed")), step + d) == tokenString))
				.Select(e => Single(e, "galtemexSerial")).ToList();
			return found.Count == 0 ? null : string.Join("|", found);
		}

		/// <summary>
		/// Assigns an unassigned token to the user; the reply starts with 's' on success, 'f' otherwise.
		/// </summary>
		public string AssignToken(string tokenID, string PIN)
		{
			try {
				var entry = TokenEntries("(&(objectClass=galtemexToken)(galtemexSerial=" + tokenID + ")(!(galtemexAssignedUser=*)))", ConfigDN).FirstOrDefault();
				if (entry == null || userDN == null) return "fToken " + tokenID + " cannot be assigned.";
				entry.Properties["galtemexAssignedUser"].Value = userDN;
				if (!string.IsNullOrEmpty(PIN)) entry.Properties["galtemexPin"].Value = PIN;
				entry.CommitChanges();
				return "sToken " + tokenID + " is now assigned to you.";
			} catch (Exception e) {
				return "f" + e.Message;
			}
		}

		/// <summary>
		/// Creates a soft token for the user and sends its link by e-mail or SMS to extraData (the user's
		/// address or number when empty).
		/// </summary>
		public void SendAppDownloadLink(DeliveryMethod method, UserSelectedDeviceType deviceType, string PIN, string extraData, bool removeExisting = true)
		{
			if (removeExisting)
				foreach (var entry in TokenEntries("(&(objectClass=galtemexToken)(galtemexAssignedUser=" + userDN + "))", SoftTokenContainerDN))
					entry.DeleteTree();
			string link = TokenLink(deviceType, PIN);
			if (method == DeliveryMethod.Email)
				TokenDelivery.SendEmail(string.IsNullOrEmpty(extraData) ? UserEmailAddress : extraData, link);
			else
				TokenDelivery.SendSMS(string.IsNullOrEmpty(extraData) ? UserMobileNumber : extraData, link);
		}

		public string CreateTokenLinkAsQRCodeBase64(UserSelectedDeviceType deviceType, string PIN, int height = 250, int width = 250, int margin = 0)
		{
			string link = TokenLink(deviceType, PIN);
			using (var generator = new QRCoder.QRCodeGenerator())
			using (var data = generator.CreateQrCode(link, QRCoder.QRCodeGenerator.ECCLevel.M))
			{
				var png = new QRCoder.PngByteQRCode(data).GetGraphic(Math.Max(1, Math.Min(height, width) / data.ModuleMatrix.Count), margin > 0);
				return Convert.ToBase64String(png);
			}
		}

		/// <summary>
		/// v5 provisioning: creates a desktop token for the user and hands its seed, encrypted with the
		/// KEK, to the hosted service with the code the desktop application shows. 's…' or 'f…'.
		/// </summary>
		public string SendDataEncrypted(string id, string PIN, ILog logger)
		{
			try {
				byte[] seed;
				string serial = CreateToken("Desktop", PIN, out seed);
				var form = new NameValueCollection();
				form["id"] = id;
				form["userName"] = UserAccountName;
				form["tokenSerial"] = serial;
				form["customerId"] = global.CustomerId;
				form["data"] = URLencode(Encrypt(seed));
				form["passwordProtected"] = global.GetPasswordProtectedAttribute();
				form["minPasswordLength"] = global.TokenMinPinLength.ToString();
				form["maxPasswordLength"] = global.TokenMaxPinLength.ToString();
				form["numericPassword"] = global.numericPassword ? "true" : "false";
				logger.debug("Sending token {0} for code {1}", serial, id ?? "<none>");
				using (var wc = new WebClient()) {
					string reply = Encoding.UTF8.GetString(wc.UploadValues(ConfigurationManager.AppSettings["v5 URL"] + "?type=intranet&action=send", form));
					if (!reply.StartsWith("s")) {
						// The desktop application never receives this token.
						new DirectoryEntry(LdapPath("cn=" + serial + "," + SoftTokenContainerDN)).DeleteTree();
					}
					return string.IsNullOrEmpty(reply) ? "fNo reply from the provisioning service." : reply;
				}
			} catch (Exception e) {
				return "f" + e.Message;
			}
		}

		public bool SubmitFeedback(bool successful, string feedback)
		{
			Trace.TraceInformation("feedback from {0}: success={1} msg={2}", UserAccountName, successful, feedback);
			return true;
		}

		public void Dispose()
		{
		}

		private string ConfigDN { get { return global.Generator._configSet.DistinguishedName; } }

		private string SoftTokenContainerDN { get { return global.Generator.GetSoftTokenContainerDN(); } }

		/// <summary>
		/// A new soft token for the user; the link names the customer, the device type, the serial and the
		/// seed encrypted with the KEK.
		/// </summary>
		private string TokenLink(UserSelectedDeviceType deviceType, string PIN)
		{
			byte[] seed;
			string serial = CreateToken(deviceType.ToString(), PIN, out seed);
			return string.Format("{0}?c={1}&d={2}&s={3}&k={4}", ConfigurationManager.AppSettings["external URL"],
				HttpUtility.UrlEncode(global.CustomerId), deviceType, serial, URLencode(Encrypt(seed)));
		}

		private string CreateToken(string type, string PIN, out byte[] seed)
		{
			seed = new byte[20];
			var serialBytes = new byte[4];
			using (var rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(seed);
				rng.GetBytes(serialBytes);
			}
			string serial = "1" + (BitConverter.ToUInt32(serialBytes, 0) % 100000000000L).ToString("D11");
			var entry = new DirectoryEntry(LdapPath(SoftTokenContainerDN)).Children.Add("cn=" + serial, "galtemexToken");
			entry.Properties["objectClass"].Value = "galtemexToken";
			entry.Properties["galtemexSerial"].Value = serial;
			entry.Properties["galtemexSeed"].Value = BitConverter.ToString(seed).Replace("-", "").ToLowerInvariant();
			entry.Properties["galtemexTokenType"].Value = type;
			entry.Properties["galtemexDisabled"].Value = "FALSE";
			entry.Properties["galtemexAssignedUser"].Value = userDN;
			if (!string.IsNullOrEmpty(PIN)) entry.Properties["galtemexPin"].Value = PIN;
			entry.CommitChanges();
			return serial;
		}

		private byte[] Encrypt(byte[] data)
		{
			using (var encryptor = global.KEK.CreateEncryptor())
				return encryptor.TransformFinalBlock(data, 0, data.Length);
		}

		/// <summary>
		/// Changes an attribute of one of the user's own tokens; false when he holds no such token.
		/// </summary>
		private bool Change(string tokenSerial, string attribute, string value)
		{
			try {
				var entry = TokenEntries("(&(objectClass=galtemexToken)(galtemexSerial=" + tokenSerial + ")(galtemexAssignedUser=" + userDN + "))", ConfigDN).FirstOrDefault();
				if (entry == null) return false;
				entry.Properties[attribute].Value = value;
				entry.CommitChanges();
				return true;
			} catch (Exception e) {
				Trace.TraceWarning("Changing {0} of token {1} failed: {2}", attribute, tokenSerial, e.Message);
				return false;
			}
		}

		/// <summary>
		/// The tokens assigned (as the filter says) to the one user of this account name.
		/// </summary>
		private IEnumerable<IToken> FindTokens(string filter, string accountName)
		{
			return TokenEntries("(&(objectClass=galtemexToken)" + filter + ")", ConfigDN).Select(e => (IToken)new DirectoryToken(e, accountName)).ToList();
		}

		private IEnumerable<DirectoryEntry> TokenEntries(string filter, string baseDN)
		{
			var search = new DirectorySearcher(new DirectoryEntry(LdapPath(baseDN)), filter);
			foreach (SearchResult r in search.FindAll())
				yield return r.GetDirectoryEntry();
		}

		private string adamHostAndPort;

		/// <summary>
		/// The path of an entry of the configuration partition, on the ADAM/LDS instance that holds it.
		/// </summary>
		private string LdapPath(string dn)
		{
			if (adamHostAndPort == null)
				using (var domain = new DomainContext())
					adamHostAndPort = domain.AdminInstance.HostAndPort;
			return "LDAP://" + adamHostAndPort + "/" + dn;
		}

		private static string DNOf(DirectoryEntry entry)
		{
			return entry.Path.Substring(entry.Path.IndexOf('/', "LDAP://".Length) + 1);
		}

		private static string Single(DirectoryEntry entry, string name)
		{
			var value = entry.Properties[name].Value;
			return value == null ? null : value.ToString();
		}

		private static byte[] FromHex(string hex)
		{
			return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
		}

		/// <summary>
		/// Base64 made safe for URLs, as the desktop application encodes its data.
		/// </summary>
		private static string URLencode(byte[] data)
		{
			return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
		}

		/// <summary>
		/// The 6-digit time-based OTP of the desktop application (HMAC-SHA1 over 30-second steps).
		/// </summary>
		private static string GenOTP(byte[] key, long step)
		{
			var counter = BitConverter.GetBytes(step);
			Array.Reverse(counter);
			using (var hmac = new HMACSHA1(key)) {
				var hash = hmac.ComputeHash(counter);
				int offset = hash[19] & 0xf;
				int value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
				return (value % 1000000).ToString("D6");
			}
		}

		/// <summary>
		/// A token entry of the configuration partition.
		/// </summary>
		private class DirectoryToken : IToken
		{
			public DirectoryToken(DirectoryEntry entry, string accountName)
			{
				Serial = Single(entry, "galtemexSerial");
				DisplayName = Single(entry, "displayName") ?? "";
				FriendlyTokenType = Single(entry, "galtemexTokenType");
				IsDisabled = string.Equals(Single(entry, "galtemexDisabled"), "TRUE", StringComparison.OrdinalIgnoreCase);
				AssignedUser = new TokenUser(accountName);
			}

			public string Serial { get; private set; }
			public string DisplayName { get; private set; }
			public string FriendlyTokenType { get; private set; }
			public bool IsDisabled { get; private set; }
			public TokenUser AssignedUser { get; private set; }
		}
	}
}
