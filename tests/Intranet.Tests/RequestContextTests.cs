/*
 * Builds the site's GlobalContext the way start-up does, from the site's web.config settings and a
 * directory holding a known KEK and customer id, then calls request contexts directly for a user
 * stamped into application state. The tests cover user and licence details, app-download links by
 * e-mail, by every SMS route and as a QR code, the SMS and e-mail setting checks, token search and
 * assignment, the password-protection attribute, KEK reloads, the encrypted v5 post and a lost
 * directory. CheckLink serves as the common check: it decrypts a link's seed with the context's
 * own KEK and compares it with the directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using GalteMex.SoftTokens.Hosted.Request;
using GalteMex.SoftTokens.Intranet;
using GalteMex.SoftTokens.Website.Intranet;
using Xunit;

namespace Intranet.Tests
{
    /// <summary>Token delivery and the rules under the site's flows: RequestContext called directly (behind the licence gate),
    /// built as the site builds it (Global.Start from web.config's settings, the user from a logon stamp).</summary>
    [Collection("directory")]
    public class RequestContextTests : IDisposable
    {
        private readonly ProductionSite site;
        private readonly IDisposable settings;
        /// <summary>
        /// A new application state for each test instance; Start fills its "global state" entry.
        /// </summary>
        private readonly HttpApplicationState app = Site.NewApplicationState();

        public RequestContextTests(ProductionSite site)
        {
            this.site = site;
            // Cleared so that Start and the contexts run with no current request.
            HttpContext.Current = null;
            // The returned scope is kept until Dispose, so the site's settings stay in force for
            // the whole test.
            settings = Dir.WebConfig(site.Root);
            Dir.Set(Dir.Config, "galtemexKEK", "1e86f7badaa4a86b691941fa0ef9968156247e667ce1bc6c", "galtemexCustomerId", "fabrikam-4711");
            Site.Call(typeof(Global), "Start", app);
        }

        /// <summary>
        /// Ends the settings scope opened in the constructor.
        /// </summary>
        public void Dispose() => settings.Dispose();

        private GlobalContext Global_ => (GlobalContext)app["global state"];

        private IRequestContext As(string user)
        {
            // MakeRequestContext finds the user through the stamp stored under key "h", so each
            // call replaces the previous user.
            app["h"] = new userStamp(0, user);
            return Global_.MakeRequestContext("h", app);
        }

        /// <summary>
        /// Reads a non-public instance property by reflection; here it is used for KEK, CustomerId
        /// and AllowProvisioning.
        /// </summary>
        private static T Internal<T>(object o, string name) => (T)o.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);

        /// <summary>The link's parts; its seed, decrypted with the KEK, must be the token's seed in the directory.</summary>
        private Dictionary<string, string> CheckLink(string link, string user)
        {
            // Checks the host, the path, the customer id and the Android device type; s is the
            // soft token's serial and k its encrypted seed.
            Assert.StartsWith("http://mobile.fabrikam.example/5a/Default.aspx?c=fabrikam-4711&d=Android&s=", link);
            var q = HttpUtility.ParseQueryString(new Uri(link).Query);
            string dn = "cn=" + q["s"] + "," + Dir.Soft;
            Assert.Equal(user, Dir.Get(dn, "galtemexAssignedUser"));
            // k is URL-safe Base64 without padding: '-' and '_' map back to '+' and '/', and (4 -
            // length % 4) % 4 equals signs are added, so a 22-character value gets 2 and a
            // 24-character one gets none.
            string k = q["k"].Replace('-', '+').Replace('_', '/');
            var data = Convert.FromBase64String(k + new string('=', (4 - k.Length % 4) % 4));
            // The decrypted bytes, written as lower-case hex with no separators, must equal the
            // stored galtemexSeed.
            using (var d = Internal<TripleDESCryptoServiceProvider>(Global_, "KEK").CreateDecryptor())
                Assert.Equal(Dir.Get(dn, "galtemexSeed"), BitConverter.ToString(d.TransformFinalBlock(data, 0, data.Length)).Replace("-", "").ToLowerInvariant());
            return q.AllKeys.ToDictionary(x => x, x => q[x]);
        }

        private string NewMail(Action send)
        {
            var before = Directory.GetFiles(site.MailDir).ToList();
            // SmtpToSink sends the mail to the pickup folder, and exactly one new file must appear
            // there, otherwise Single throws.
            using (Site.SmtpToSink()) send();
            return File.ReadAllText(Directory.GetFiles(site.MailDir).Except(before).Single());
        }

        [Fact]
        public void UserDetailsAndFlags_FromTheDirectoryAndTheLicence()
        {
            // The domain prefix is dropped from the account name, and the common and display names
            // come out the same.
            var rc = As("FABRIKAM\\alice");
            Assert.Equal(new[] { "alice", "Alice Andrews", "Alice Andrews", "alice@fabrikam.example", "+61 412 345 601", "Fabrikam", "S-1-5-21-3623811015-3361044348-30300820-1101" },
                new[] { rc.UserAccountName, rc.UserCommonName, rc.UserDisplayName, rc.UserEmailAddress, rc.UserMobileNumber, rc.CompanyName, rc.UserSID });
            // Under this licence every provisioning and limit flag is false, and the KEK set in
            // the constructor is not the demo one.
            Assert.False(rc.AllowProvisioning || rc.mobileTokensUnderLimit || rc.desktopTokensUnderLimit || rc.UsingDemoKEK);
            // An unknown user or a null stamp key yields a context with no account name rather
            // than an exception.
            Assert.Null(As("nobody").UserAccountName);
            Assert.Null(Global_.MakeRequestContext(null, app).UserAccountName);
        }

        [Fact]
        public void LinkByEmail_LandsInThePickupFolder_WithTheDirectorysSubject()
        {
            var rc = As("alice");
            // The PIN 1357 must end up on the newly assigned soft token, as checked below.
            string mail = NewMail(() => rc.SendAppDownloadLink(DeliveryMethod.Email, UserSelectedDeviceType.Android, "1357", null, false));
            Assert.Contains("To: alice@fabrikam.example", mail);
            Assert.Contains("Subject: Your Fabrikam soft token", mail);
            // Undoing quoted-printable soft line breaks and the encoded '=' restores the link,
            // which the mail encloses in angle brackets.
            string link = Regex.Match(mail.Replace("=\r\n", "").Replace("=3D", "="), "<(http://mobile[^>]*)>").Groups[1].Value;
            var q = CheckLink(link, Dir.Alice);
            Assert.Equal("1357", Dir.Get("cn=" + q["s"] + "," + Dir.Soft, "galtemexPin"));
        }

        [Theory]
        [InlineData("template", "SMS Template", "{gw}tpl?to={number}&m={message}", "SMS Template Message", "Token: {url}")]
        [InlineData("messagemedia", "MessageMedia username", "u", "MessageMedia password", "p", "MessageMedia endpoint", "{gw}mm")]
        [InlineData("hosted", "SMS Hosted customer id", "fab", "SMS Hosted server", "{gw}hosted/")]
        [InlineData("sli", "SMS SLI provider link prefix", "{gw}sli")]
        public void LinkBySms_EachRouteReachesItsGateway(string route, params string[] keysAndValues)
        {
            using (var gw = new Gateway())
            using (Site.Settings(keysAndValues.Select(v => v.Replace("{gw}", gw.Url)).ToArray()))
            {
                // The number here carries a country code, while the e-mail gateway test below uses
                // a local one.
                As("alice").SendAppDownloadLink(DeliveryMethod.Sms, UserSelectedDeviceType.Android, "", "+61 412 345 601", false);
                string got = Assert.Single(gw.Got);
                Assert.Contains("61", got);
                // The pattern stops the link's prefix at '&' and then requires d, s and k in that
                // order.
                CheckLink(Regex.Match(got, "http://mobile[^ >&]*&d=Android&s=\\d+&k=[-_A-Za-z0-9]+").Value, Dir.Alice);
            }
        }

        [Fact]
        public void LinkBySmsThroughAnEmailGateway()
        {
            // The {0} in the address is replaced by the mobile number exactly as given.
            using (Site.Settings("SMS via Email", "{0}@sms.fabrikam.example"))
            {
                string mail = NewMail(() => As("alice").SendAppDownloadLink(DeliveryMethod.Sms, UserSelectedDeviceType.Android, "", "0412345601", false));
                Assert.Contains("To: 0412345601@sms.fabrikam.example", mail);
                Assert.Contains("Your token: <http://mobile.fabrikam.example/5a/Default.aspx?c=fabrikam-4711", mail);
            }
        }

        [Fact]
        public void QrCodePng_DecodesToTheTokenLink()
        {
            string png = As("alice").CreateTokenLinkAsQRCodeBase64(UserSelectedDeviceType.Android, "", 250, 250, 0);
            using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(png))))
                CheckLink(new ZXing.BarcodeReader { Options = { PureBarcode = true } }.Decode(bmp).Text, Dir.Alice);  // no quiet zone (margin 0)
        }

        [Theory]
        [InlineData("SMS Hosted customer id", "fab", "SMS Hosted server", "{gw}fail/")]
        [InlineData("SMS SLI provider link prefix", "{gw}fail")]
        [InlineData("MessageMedia username", "u", "MessageMedia password", "p", "MessageMedia endpoint", "http://localhost:1/")]
        public void SendSms_GatewayRefusal_IsASendSmsFailure(params string[] keysAndValues)
        {
            using (var gw = new Gateway())
            using (Site.Settings(keysAndValues.Select(v => v.Replace("{gw}", gw.Url)).ToArray()))
                Assert.Throws<SendSMSFailure>(() => TokenDelivery.SendSMS("0412345601", "http://x/1"));
        }

        [Theory]
        [InlineData("SMS XML Template Message", "no link", "no '{url}' placeholder")]
        [InlineData("SMS XML Template MobileXPath", "", "\"SMS XML Template MobileXPath\" is not defined")]
        [InlineData("SMS XML Template Header1", "X-Key, ", "Invalid data for SMS XML Template Header1")]
        public void SendSms_XmlTemplateChecks(string key, string value, string error)
        {
            using (Site.Settings("SMS XML Template", "sms.xml", key, value))
                Assert.Contains(error, Assert.ThrowsAny<Exception>(() => TokenDelivery.SendSMS("0412345601", "http://x/1")).Message);
        }

        [Fact]
        public void SendEmail_BadSslSetting_IsRefused()
        {
            // Only a boolean value is accepted, and the error names the setting in quotes.
            using (Site.Settings("SMTP enable SSL", "yes"))
                Assert.Contains("'SMTP enable SSL'", Assert.ThrowsAny<Exception>(() => TokenDelivery.SendEmail("a@b.example", "http://x/1")).Message);
        }

        [Fact]
        public void FindToken_MatchesUnassignedHardTokensByOtp_SeveralJoinedByBar()
        {
            const string seed = "3132333435363738393031323334353637383930";
            // Removing the owner of 200000000001 makes it eligible, since only unassigned hard
            // tokens are searched.
            Dir.Set("cn=200000000001," + Dir.Hard, "galtemexAssignedUser", null);
            var rc = As("alice");
            Assert.Equal("200000000001", rc.FindToken(Dir.Otp(seed)));
            // The second argument of Dir.Otp shifts the time step: one step back still matches,
            // three steps ahead does not.
            Assert.Equal("200000000001", rc.FindToken(Dir.Otp(seed, -1)));
            Assert.Null(rc.FindToken(Dir.Otp(seed, 3)));
            Assert.Null(rc.FindToken(Dir.Otp("9a6c923a9ee0f7265f0e0d503386608e18e0e091")));  // 200000000004 is assigned

            // A second unassigned token with the same seed makes one OTP match both; the serials
            // come back joined by '|' in an order the test does not rely on, hence the sort, and
            // the finally deletes the twin.
            var twin = Dir.Entry(Dir.Hard).Children.Add("cn=200000000009", "galtemexToken");
            twin.Properties["objectClass"].Value = "galtemexToken";
            twin.Properties["galtemexSerial"].Value = "200000000009";
            twin.Properties["galtemexSeed"].Value = seed;
            twin.CommitChanges();
            try { Assert.Equal(new[] { "200000000001", "200000000009" }, rc.FindToken(Dir.Otp(seed)).Split('|').OrderBy(s => s)); }
            finally { twin.DeleteTree(); }
        }

        [Fact]
        public void AssignToken_TakesOnlyUnassignedTokens_AndManageChangesOnlyOwnTokens()
        {
            // Token 200000000002 loses its owner and PIN first, so the assignment works whatever
            // order the tests run in.
            Dir.Set("cn=200000000002," + Dir.Hard, "galtemexAssignedUser", null, "galtemexPin", null);
            var bob = As("bob");
            // The reply starts with "s" on success and "f" on failure; "carol" fails because "bob"
            // now holds the token, and she cannot unassign it either.
            Assert.StartsWith("s", bob.AssignToken("200000000002", "9753"));
            Assert.Equal("9753", Dir.Get("cn=200000000002," + Dir.Hard, "galtemexPin"));
            Assert.Equal("200000000002", Assert.Single(bob.getTokens(), t => t.Serial == "200000000002").Serial);
            Assert.StartsWith("f", As("carol").AssignToken("200000000002", ""));
            Assert.False(As("carol").Unassign("200000000002"));
            Assert.True(bob.Unassign("200000000002"));
        }

        [Theory]
        [InlineData("optional", "optional")]
        [InlineData("Disable", "disabled")]
        [InlineData("REQUIRED", "required")]
        [InlineData(null, "required")]
        public void PasswordProtected_ValueOfTheSoftTokenContainer(string stored, string expected)
        {
            Dir.Set(Dir.Soft, "galtemexPasswordProtected", stored);
            try { Assert.Equal(expected, Global_.GetPasswordProtectedAttribute()); }
            finally { Dir.Set(Dir.Soft, "galtemexPasswordProtected", "optional"); }
        }

        [Fact]
        public void Kek_ReloadedOnlyWhenItsUsnRises_MissingKekIsNoKekError()
        {
            // The first call loads the KEK and the customer id; changing only the customer id has
            // no effect until galtemexKEKUsn rises.
            As("alice");
            long usn = long.Parse(Dir.Get(Dir.Config, "galtemexKEKUsn"));
            Dir.Set(Dir.Config, "galtemexCustomerId", "other");
            As("alice");
            Assert.Equal("fabrikam-4711", Internal<string>(Global_, "CustomerId"));
            Dir.Set(Dir.Config, "galtemexKEKUsn", (usn + 1).ToString());
            As("alice");
            Assert.Equal("other", Internal<string>(Global_, "CustomerId"));
            // Provisioning stays refused after the reload.
            Assert.False(Internal<bool>(Global_, "AllowProvisioning"));

            Dir.Set(Dir.Config, "galtemexKEK", null, "galtemexKEKUsn", (usn + 2).ToString());
            Assert.Throws<NoKekError>(() => As("alice"));
            // Each change to the key comes with a higher USN, because otherwise the previously
            // loaded key would stay in use.
            Dir.Set(Dir.Config, "galtemexKEK", "0102", "galtemexKEKUsn", (usn + 3).ToString());
            Assert.Throws<NoKekError>(() => As("alice"));  // not a 3DES key
        }

        [Fact]
        public void SendDataEncrypted_PostsTheEncryptedSeedAndSettings_RefusedTokenIsRemoved()
        {
            // The gateway records each request as text whose last space-separated part is the form
            // body, which is parsed below.
            using (var gw = new Gateway())
            using (Site.Settings("v5 URL", gw.Url + "v5"))
            {
                var rc = As("alice");
                Assert.Equal("sDone", rc.SendDataEncrypted("CODE1", "", new NullLog()));
                var form = HttpUtility.ParseQueryString(gw.Got[0].Substring(gw.Got[0].LastIndexOf(' ') + 1));
                // The posted form carries the user, the customer id and the password rules of this
                // configuration: optional, 4 to 8 characters, not numeric.
                Assert.Equal(new[] { "CODE1", "alice", "fabrikam-4711", "optional", "4", "8", "false" },
                    new[] { "id", "userName", "customerId", "passwordProtected", "minPasswordLength", "maxPasswordLength", "numericPassword" }.Select(k => form[k]));
                // tokenSerial and data are the serial and encrypted seed, so together they rebuild
                // a link that CheckLink can verify.
                CheckLink("http://mobile.fabrikam.example/5a/Default.aspx?c=fabrikam-4711&d=Android&s=" + form["tokenSerial"] + "&k=" + form["data"], Dir.Alice);
            }
            using (var gw = new Gateway())
            using (Site.Settings("v5 URL", gw.Url + "fail"))
            {
                // On the failing path the reply is "error: no", and the soft token created for the
                // request is deleted, leaving no galtemexSerial under its DN.
                Assert.Equal("error: no", As("alice").SendDataEncrypted("CODE2", "", new NullLog()));
                var serial = HttpUtility.ParseQueryString(gw.Got[0].Substring(gw.Got[0].LastIndexOf(' ') + 1))["tokenSerial"];
                Assert.Null(Dir.Get("cn=" + serial + "," + Dir.Soft, "galtemexSerial"));
            }
        }

        [Fact]
        public void DirectoryDown_IsAdamConnectionError()
        {
            // With the LDAP server stopped, building a context throws AdamConnectionError; the
            // finally restarts the server for the later tests.
            Assert.Equal(0, site.Run("stop", "stubs/ldap/slapd.sh"));
            try { Assert.Throws<AdamConnectionError>(() => As("alice")); }
            finally { Assert.Equal(0, site.Run("start", "stubs/ldap/slapd.sh")); }
        }

        /// <summary>
        /// Discards the debug output that SendDataEncrypted writes.
        /// </summary>
        private class NullLog : ILog { public void debug(string format, params object[] parms) { } }
    }
}
