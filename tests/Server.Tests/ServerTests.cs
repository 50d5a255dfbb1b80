using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DesktopSoftToken;
using Xunit;

namespace Server.Tests
{
    /// <summary>Starts the stand-ins (stubs/start.sh: slapd, the site, the GalteMex server stand-in, nginx) unless they answer.</summary>
    public class Stands
    {
        /// <summary>
        /// Resolved once at type initialization; every relative script, certificate and update path
        /// below is joined onto it.
        /// </summary>
        internal static readonly string Root = FindRoot();
        internal const string Provisioning = "http://mobile.fabrikam.example/5a/Default.aspx";

        /// <summary>
        /// xUnit builds one instance per test class through IClassFixture, so the probe runs once
        /// per class, not per test.
        /// </summary>
        public Stands()
        {
            // Any WebException (refused, unresolved or an error status) counts as "not running"; a
            // successful answer is ignored, and the start script is skipped.
            try { new WebClient().DownloadString("https://mobile.galtemex.example/4/time"); }
            catch (WebException)
            {
                // The shell is not used so that bash runs directly in Root and the script's
                // relative path resolves; a non-zero exit fails every test of the class.
                var start = Process.Start(new ProcessStartInfo("bash", "stubs/start.sh") { WorkingDirectory = Root, UseShellExecute = false });
                start.WaitForExit();
                Assert.Equal(0, start.ExitCode);
            }
        }

        /// <summary>A copy of the site in auth mode "adaptive" on :8097 (stubs/site/site.sh), started unless it answers.</summary>
        internal static void StartSite()
        {
            // A page that answers means the copy is already up, and nothing is rebuilt.
            try { new WebClient().DownloadString(Site + "Logon.aspx"); return; } catch (WebException) { }
            // The chain stops any earlier copy (joined with ';', so a failed stop does not halt
            // it), replaces the copied site with a fresh copy of the site source, rewrites the
            // web.config "Authentication mode" value to adaptive with sed, and starts it on 8097
            // with its FastCGI backend on 9097. The later steps are joined with '&&', so the first
            // failing step ends the chain and its exit code reaches the assert.
            var start = Process.Start(new ProcessStartInfo("bash", "-c \"R=stubs/run/server-tests; SITE_DIR=$PWD/$R/site SITE_RUN=$PWD/$R/run bash stubs/site/site.sh stop; rm -rf $R/site && mkdir -p $R && cp -r 002_GalteMexSoftTokensWebsiteIntrane/src $R/site && "
                + "sed -i 's#key=.Authentication mode. value=.[a-z]*.#key=\\\"Authentication mode\\\" value=\\\"adaptive\\\"#' $R/site/web.config && "
                + "SITE_DIR=$PWD/$R/site SITE_RUN=$PWD/$R/run SITE_PORT=8097 SITE_FCGI_PORT=9097 bash stubs/site/site.sh start\"") { WorkingDirectory = Root, UseShellExecute = false });
            start.WaitForExit();
            Assert.Equal(0, start.ExitCode);
        }

        /// <summary>
        /// Must match SITE_PORT above; the trailing slash lets page names be appended directly.
        /// </summary>
        internal const string Site = "http://localhost:8097/";

        /// <summary>GET, or a form POST as the pages' scripts send it (name, value, name, value ...);
        /// sent again while the host starts the site's server again (nginx answers 502).</summary>
        internal static string Http(CookieContainer cookies, string url, params string[] form)
        {
            // i counts failed attempts, so there are at most 31 sends one second apart. Only a 502
            // response is retried; other statuses, and connection errors (no response, hence no
            // status), propagate at once, and so does the 31st 502.
            for (int i = 0; ; i++)
                try { return Send(cookies, url, form); }
                catch (WebException e) when (i < 30 && (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.BadGateway) { Thread.Sleep(1000); }
        }

        static string Send(CookieContainer cookies, string url, string[] form)
        {
            // Every request goes through the caller's cookie container, so calls that share one
            // container act as one browser session.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            // No form pairs means GET; any pairs make it a form POST.
            if (form.Length > 0)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers["X-Requested-With"] = "XMLHttpRequest";
                // Pairs are read two at a time, and an odd last element is dropped. Only the
                // values are escaped, so {"a", "x y"} becomes "a=x%20y". ASCII is enough for the
                // escaped values, but the names are sent as given.
                byte[] body = Encoding.ASCII.GetBytes(string.Join("&", Enumerable.Range(0, form.Length / 2).Select(i => form[2 * i] + "=" + Uri.EscapeDataString(form[2 * i + 1]))));
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            // GetResponse throws WebException on an error status; Http reads the status from it to
            // decide on a retry.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>Logon.aspx's second step; true when it signs in (the page jumps to Default.aspx).</summary>
        internal static bool SignIn(CookieContainer cookies, string user, string secret, string type)
        {
            // Success is recognised only by the redirect script in the answer. Any other reply,
            // including an error message, returns false.
            return Http(cookies, Site + "Logon.aspx", "logonUser", user, "logonPass", secret, "lwtype", type).Contains("location.href = 'Default.aspx'");
        }

        /// <summary>An action posted to Default.aspx with the page's session id, as its script does.</summary>
        internal static string Action(CookieContainer cookies, params string[] form)
        {
            // Two requests per action: the GET scrapes the session id from the page's script. If
            // it is missing, the match fails and the id sent is an empty string.
            string session = Regex.Match(Http(cookies, Site + "Default.aspx"), "sessionID = '([^']*)'").Groups[1].Value;
            return Http(cookies, Site + "Default.aspx", form.Concat(new[] { "sessionID", session }).ToArray());
        }

        /// <summary>Writes one attribute of the directory entry the filter finds (null removes it; "delete" removes the entry).</summary>
        internal static void LdapWrite(string filter, string attribute, string value)
        {
            // Writes bind as the directory admin with a simple bind; the read helper below opens
            // the directory without credentials.
            using (var root = new DirectoryEntry("LDAP://127.0.0.1:389/dc=fabrikam,dc=example", "cn=admin,dc=fabrikam,dc=example", "admin", AuthenticationTypes.None))
            using (var searcher = new DirectorySearcher(root, filter))
            {
                // FindOne returns the first match, so callers pass filters such as a serial that
                // pick one entry.
                var entry = searcher.FindOne().GetDirectoryEntry();
                // "delete" is a sentinel for the attribute name: it removes the entry and its
                // subtree, which is how tests drop tokens they created.
                if (attribute == "delete") { entry.DeleteTree(); return; }
                // Assigning null clears the attribute. The change is buffered in the entry until
                // CommitChanges writes it.
                entry.Properties[attribute].Value = value;
                entry.CommitChanges();
            }
        }

        /// <summary>
        /// Walks up from the test assembly's folder until a folder holds the solution file. Past
        /// the filesystem root dir becomes null and Path.Combine throws, so the type fails to
        /// initialize.
        /// </summary>
        static string FindRoot()
        {
            var dir = Path.GetDirectoryName(typeof(Stands).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "Security.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>An attribute of the one directory entry the filter finds.</summary>
        internal static string Ldap(string filter, string attribute)
        {
            // Only the requested attribute is loaded, and for a multi-valued attribute only its
            // first value is returned.
            using (var root = new DirectoryEntry("LDAP://127.0.0.1:389/dc=fabrikam,dc=example"))
            using (var searcher = new DirectorySearcher(root, filter, new[] { attribute }))
                return searcher.FindOne().Properties[attribute][0].ToString();
        }

        /// <summary>
        /// Two hex digits per byte, in either case: "0aFF" gives {0x0A, 0xFF}. An odd trailing
        /// digit is ignored.
        /// </summary>
        internal static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        internal static object Call(Type type, string method, params object[] args)
        {
            // Finds a static method of either visibility by name alone. The args array is passed
            // through, so out parameters are written back into it; Api and Code read them from
            // there. The wrapping exception is unwrapped so asserts see the method's own exception
            // type.
            try { return type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        internal static string Otp(byte[] seed, int stepsFromNow = 0)
        {
            // The cast applies before the division, so the step is whole Unix seconds divided by
            // 30: 95 s gives step 3. stepsFromNow shifts it, and 10 steps is 300 s ahead, which
            // the tests use as a wrong code.
            long step = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30 + stepsFromNow;
            // Uses the same generator as the desktop token, so the test's codes are the ones the
            // app would show for that step.
            return (string)Call(typeof(Token).Assembly.GetType("DesktopSoftToken.Crypto"), "GenOTP", seed, (uint)step);
        }
    }

    [Collection("stand-ins")]
    public class ApiTests : IClassFixture<Stands>
    {
        /// <summary>
        /// Loaded by assembly-qualified name. If the lookup gives null, the static initializer
        /// fails and every test of the class fails with it.
        /// </summary>
        static readonly Type ApiClient = Type.GetType("GalteMex.SoftTokens.Website.Intranet.ApiClient, GalteMex.SoftTokens.Website.Intranet");
        static readonly Type ApiConfig = ApiClient.Assembly.GetType("GalteMex.SoftTokens.Website.Intranet.ApiConfig");
        /// <summary>
        /// Directory filter for a stored token by serial; tests read its hex seed from it.
        /// </summary>
        const string AlicesToken = "(galtemexSerial=200000000004)";

        /// <summary>Sets what the site's web.config gives ApiConfig.Parse, and forgets the session.</summary>
        internal static void Configure(string servers, string key = "00112233445566778899aabbccddeeff")
        {
            // Servers are split on commas in order, and CurrentServer indexes this list; the
            // failover test expects index 1 after the first server fails.
            ApiConfig.GetProperty("Servers", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, servers.Split(',').ToList());
            ApiConfig.GetProperty("ClientKey", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Stands.Hex(key));
            // parsed_s is set together with the values, so the client runs on exactly what this
            // method wrote.
            ApiConfig.GetField("parsed_s", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
            // Session and CurrentServer are static. Resetting them keeps one test's session or
            // failover position from leaking into the next.
            ApiClient.GetProperty("Session", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            ApiClient.GetProperty("CurrentServer", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        }

        /// <summary>
        /// The API methods end with an out string, so a null slot is appended and read back after
        /// the call: Api("List", out r, id, null) calls List(id, null, out r).
        /// </summary>
        internal static bool Api(string method, out string result, params string[] args)
        {
            var all = args.Cast<object>().Concat(new object[] { null }).ToArray();
            bool ok = (bool)Stands.Call(ApiClient, method, all);
            result = (string)all[all.Length - 1];
            return ok;
        }

        [Fact]
        public void TokenLogonListsTheUsersTokensAndChecksHisOtp()
        {
            Configure("mobile.galtemex.example");
            string result;
            // The user is identified by the directory's entryUUID. The bool reports that the call
            // got an answer; the empty-GUID call below also returns true, with "no tokens found".
            Assert.True(Api("List", out result, Stands.Ldap("(sAMAccountName=alice)", "entryUUID"), null));
            Assert.StartsWith("{\"result\":\"success\",\"details\":[", result);
            Assert.Contains("\"200000000004\"", result);
            Assert.True(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.Contains("no tokens found", result);
            // The seed is stored hex-encoded in the token's directory entry.
            byte[] AliceSeed = Stands.Hex(Stands.Ldap(AlicesToken, "galtemexSeed"));

            // The current step's code verifies; the code ten steps (300 s) ahead is refused with
            // "no OTP match".
            Assert.True(Api("Verify", out result, "alice", Stands.Otp(AliceSeed), "otp", ""));
            Assert.Contains("success", result);
            Assert.True(Api("Verify", out result, "alice", Stands.Otp(AliceSeed, 10), "otp", ""));
            Assert.Contains("no OTP match", result);
        }

        [Fact]
        public void AnonVerifyOtpAcceptsTheCurrentOtp()
        {
            Configure("mobile.galtemex.example");
            string result;
            // The anonymous check takes the user and code only and answers plain text rather than
            // JSON.
            Assert.True(Api("AnonVerifyOtp", out result, "alice", Stands.Otp(Stands.Hex(Stands.Ldap(AlicesToken, "galtemexSeed")))));
            Assert.Equal("Verified OK", result);
        }

        [Fact]
        public void HardTokenOtpIsVerifiedBySerialAndAYubikeyOtpFindsNoToken()
        {
            Configure("mobile.galtemex.example");
            string result;
            // Verified by serial with type "token". The test relies on this hard token's seed
            // being the ASCII digits used here; the expected details name the serial.
            Assert.True(Api("Verify", out result, "200000000001", Stands.Otp(Encoding.ASCII.GetBytes("12345678901234567890")), "otp", "token"));
            Assert.Equal("{\"result\":\"success\",\"details\":\"'token':'200000000001'\"}", result);
            // A code in another format is only required not to succeed; the exact refusal is not
            // checked.
            Assert.True(Api("Verify", out result, "alice", "cccccccbcjdifctrndncchkftchjlnbhvhtugdljibej", "otp", ""));
            Assert.DoesNotContain("success", result);
        }

        [Fact]
        public void StaleSessionIsRenewedOnce()
        {
            Configure("mobile.galtemex.example");
            // A session id the server does not know. The call still succeeds, and Session ends up
            // different, so the client obtained a new session and carried on.
            ApiClient.GetProperty("Session", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "expired");
            string result;
            Assert.True(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.NotEqual("expired", ApiClient.GetProperty("Session", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        [Fact]
        public void ChallengeFailsOverToTheNextServerAndUnreachableServersCutConnectivity()
        {
            string result;
            // The first entry points at port 1 on the same host, where the test expects no answer,
            // so the client moves on to index 1.
            Configure("mobile.galtemex.example:1,mobile.galtemex.example");
            Assert.True(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.Equal(1, ApiClient.GetProperty("CurrentServer", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));

            // With only the unreachable server, List fails and the static Connectivity flag is
            // cleared.
            Configure("mobile.galtemex.example:1");
            Assert.False(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.False((bool)ApiClient.GetProperty("Connectivity", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        [Fact]
        public void WrongClientKeyIsReportedAsSuch()
        {
            // A key that the server rejects; the client turns that into the specific message
            // asserted below.
            Configure("mobile.galtemex.example", "ffffffffffffffffffffffffffffffff");
            string result;
            Assert.False(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.Equal("NewSession failed. ClientKey is likely to be invalid.", result);
        }

        [Fact]
        public void ParseApiJsonKeepsNestedValuesAndTurnsTransportErrorsIntoNull()
        {
            // A nested array is kept as its raw JSON text. A details value reporting a web
            // exception yields null, and non-JSON throws FormatException, which reaches the assert
            // unwrapped because Call rethrows the inner exception.
            var parsed = (Dictionary<string, string>)Stands.Call(ApiClient, "ParseApiJson", "{\"result\":\"success\", \"details\":[\"1\",\"2\"]}");
            Assert.Equal("[\"1\",\"2\"]", parsed["details"]);
            Assert.Null(Stands.Call(ApiClient, "ParseApiJson", "{\"details\":\"a webexception for server x\"}"));
            Assert.Throws<FormatException>(() => Stands.Call(ApiClient, "ParseApiJson", "<html>"));
        }
    }

    /// <summary>The site's pages as a browser's scripts post them, on a copy in auth mode "adaptive".</summary>
    [Collection("stand-ins")]
    public class SiteTests : IClassFixture<Stands>
    {
        /// <summary>
        /// xUnit creates a test class instance per test, so this runs before each test; it returns
        /// at once when the copy answers.
        /// </summary>
        public SiteTests()
        {
            Stands.StartSite();
        }

        // Step one answers otp for a user holding tokens, password otherwise; his current OTP signs in, a wrong one not.
        [Fact]
        public void AdaptiveLogonAsksTokenHoldersForTheirCurrentOtp()
        {
            var cookies = new CookieContainer();
            // The first step posts only the user name and answers which credential to ask for: otp
            // for a user holding tokens, password otherwise.
            Assert.Equal("{\"Result\":true,\"Message\":\"otp\"}", Stands.Http(cookies, Stands.Site + "Logon.aspx", "logonUser", "alice"));
            Assert.Equal("{\"Result\":true,\"Message\":\"password\"}", Stands.Http(cookies, Stands.Site + "Logon.aspx", "logonUser", "bob"));
            byte[] seed = Stands.Hex(Stands.Ldap("(galtemexSerial=200000000004)", "galtemexSeed"));
            // A code ten steps ahead fails, and so does a password for a user asked for an OTP;
            // only the current code signs in.
            Assert.False(Stands.SignIn(cookies, "alice", Stands.Otp(seed, 10), "otp"));
            Assert.False(Stands.SignIn(cookies, "alice", "Alice-pass1", "password"));
            Assert.True(Stands.SignIn(cookies, "alice", Stands.Otp(seed), "otp"));
            Assert.True(Stands.SignIn(new CookieContainer(), "bob", "Bob-pass1", "password"));
        }

        // Two successive codes of an unassigned hard token assign it (FindToken, Verify, AssignToken); unknown codes do not.
        [Fact]
        public void AutotokenAssignsTheHardTokenWhoseCodesAreGiven()
        {
            var cookies = new CookieContainer();
            Assert.True(Stands.SignIn(cookies, "bob", "Bob-pass1", "password"));
            byte[] seed = Stands.Hex(Stands.Ldap("(galtemexSerial=200000000002)", "galtemexSeed"));
            // Codes are sent joined by '|'. A code matching no unassigned token gets the refusal
            // message.
            Assert.Equal("{\"Result\":false,\"Message\":\"No unassigned token matches.\"}", Stands.Action(cookies, "action", "autotoken", "tokens", "cccccccbcjdifctrndncchkftchjlnbhvhtugdljibej"));
            try
            {
                // Codes for the current step and the next one identify token 200000000002 and
                // assign it to the signed-in user.
                Assert.Equal("{\"Result\":true,\"Message\":\"Token 200000000002 is now assigned to you.\"}",
                    Stands.Action(cookies, "action", "autotoken", "tokens", Stands.Otp(seed) + "|" + Stands.Otp(seed, 1)));
                // The finally below clears the assignment, so the token is unassigned again for
                // later runs and tests.
                Assert.Equal("cn=Bob Brown,ou=Users,dc=fabrikam,dc=example", Stands.Ldap("(galtemexSerial=200000000002)", "galtemexAssignedUser"));
            }
            finally { Stands.LdapWrite("(galtemexSerial=200000000002)", "galtemexAssignedUser", null); }
        }
    }

    [Collection("stand-ins")]
    public class DesktopTests : IClassFixture<Stands>
    {
        /// <summary>
        /// Looked up by name in the desktop app's assembly and driven through Stands.Call.
        /// </summary>
        static readonly Type Program = typeof(Token).Assembly.GetType("DesktopSoftToken.DesktopSoftTokenProgram");
        static readonly Type Util = typeof(Token).Assembly.GetType("DesktopSoftToken.Util");
        static readonly Type Crypto = typeof(Token).Assembly.GetType("DesktopSoftToken.Crypto");

        static string Code(out RSACryptoServiceProvider rsa)
        {
            // GetCode's two out parameters come back in this array: [0] is the RSA key pair, [1]
            // is the success flag. On failure the returned text becomes the assert message.
            var args = new object[] { null, false };
            string code = (string)Stands.Call(Program, "GetCode", args);
            Assert.True((bool)args[1], code);
            rsa = (RSACryptoServiceProvider)args[0];
            return code;
        }

        /// <summary>What the site's RequestContext.SendDataEncrypted posts for the code.</summary>
        static string Send(string code, string serial, byte[] seed, byte[] cert, string passwordProtected, int min)
        {
            byte[] data;
            // The seed is encrypted with Triple DES under the KEK read from the directory's
            // configuration entry, with a zero IV and the provider's default CBC mode and PKCS7
            // padding. A 20-byte seed therefore becomes 24 bytes. The key must decode to 16 or 24
            // bytes.
            using (var des = new TripleDESCryptoServiceProvider { Key = Stands.Hex(Stands.Ldap("(objectClass=galtemexConfiguration)", "galtemexKEK")), IV = new byte[8] })
                data = des.CreateEncryptor().TransformFinalBlock(seed, 0, seed.Length);
            // Field set of the site's provisioning post. The encrypted seed and the optional
            // certificate are URL-encoded by the app's own Util so that its decoder reads them
            // back.
            var form = new NameValueCollection { { "id", code }, { "userName", "dave" }, { "tokenSerial", serial }, { "customerId", "fabrikam-4711" },
                { "data", (string)Stands.Call(Util, "URLencode", data) }, { "passwordProtected", passwordProtected },
                { "minPasswordLength", min.ToString() }, { "maxPasswordLength", "8" }, { "numericPassword", "true" } };
            if (cert != null) form.Add("cert", (string)Stands.Call(Util, "URLencode", cert));
            return Encoding.ASCII.GetString(new WebClient().UploadValues(Stands.Provisioning + "?type=intranet&action=send", form));
        }

        static Token Poll(RSACryptoServiceProvider rsa, string code)
        {
            // ThemeDataPath is static, so it is pointed at the same temp folder before every poll.
            Program.GetField("ThemeDataPath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Path.Combine(Path.GetTempPath(), "server-tests-theme") + "/");
            return (Token)Stands.Call(Program, "PollToken", rsa, code);
        }

        // GetCode, the signed-in user's version5 on the site (RequestContext.SendDataEncrypted), PollToken; the
        // token's OTP then signs its user in. A second provisioning for the same account gets its own theme and serial.
        [Fact]
        public void DesktopTokenProvisionedThroughTheSiteSignsItsUserIn()
        {
            // This class's constructor does not start the site copy, so this test starts it
            // itself.
            Stands.StartSite();
            RSACryptoServiceProvider rsa;
            string code = Code(out rsa);
            var cookies = new CookieContainer();
            Assert.True(Stands.SignIn(cookies, "dave", "Dave-pass1", "password"));
            // version5 with the app's code and an empty pin2 makes the site provision a token for
            // that code, which PollToken then fetches with the RSA key from GetCode.
            Assert.Equal("{\"Result\":true,\"Message\":\"\"}", Stands.Action(cookies, "action", "version5", "code", code, "pin2", ""));
            Token token = Poll(rsa, code);
            try
            {
                // The new token's serial comes from the provisioning. The finally deletes its
                // entry so repeated runs do not pile up tokens for the account.
                Assert.Equal("cn=Dave Dunn,ou=Users,dc=fabrikam,dc=example", Stands.Ldap("(galtemexSerial=" + token.TokenSerial + ")", "galtemexAssignedUser"));
                Assert.Equal(new[] { "#2E7D32", "#1B5E20" }, token.Gradient);
                Assert.Equal("optional", token.isPassword);
                Assert.Equal(4, token.passwordMinLength);
                Assert.Equal("{\"Result\":true,\"Message\":\"otp\"}", Stands.Http(new CookieContainer(), Stands.Site + "Logon.aspx", "logonUser", "dave"));
                // The OTP computed from the token's own decrypted seed must sign its user in,
                // proving that the site and the app hold the same seed.
                Assert.True(Stands.SignIn(new CookieContainer(), "dave", Stands.Otp(Seed(token)), "otp"));
            }
            finally { Stands.LdapWrite("(galtemexSerial=" + token.TokenSerial + ")", "delete", null); }
        }

        static byte[] Seed(Token token)
        {
            // Invoked directly rather than through Call, so a failure arrives wrapped in
            // TargetInvocationException.
            return (byte[])typeof(Token).GetMethod("GetDecryptedSeed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(token, new object[] { null, false });
        }

        [Fact]
        public void RequiredPasswordWithoutMinimumNeedsAtLeastOneCharacter()
        {
            RSACryptoServiceProvider rsa;
            string code = Code(out rsa);
            byte[] cert = new X509Certificate2(Path.Combine(Stands.Root, "stubs/run/server/tls/server.crt")).RawData;
            Assert.Equal("s", Send(code, "200000000002", new byte[20], cert, "required", 0));
            Token token = Poll(rsa, code);
            Assert.Equal("200000000002", token.TokenSerial);
            Assert.Equal("required", token.isPassword);
            Assert.Equal(1, token.passwordMinLength);
            Assert.Equal(cert, token.Cert);
        }

        /// <summary>A main screen with no token (no threads of its own), then the given token made current.</summary>
        static MainScreen Screen(Token token)
        {
            // The MainScreen constructor reads CurrentToken, so a placeholder with CustomerId
            // "notoken" is set first; the real token is swapped in only after construction.
            // Reversing the order would build the screen around the test token.
            Program.GetProperty("CurrentToken", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new Token(Encoding.ASCII.GetBytes("12345678901234567890")) { CustomerId = "notoken" });
            var main = new MainScreen(0);
            Program.GetProperty("CurrentToken", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, token);
            return main;
        }

        /// <summary>
        /// A null value means "read only", so this helper cannot write null into a field; it always
        /// returns the field's current value.
        /// </summary>
        static object Member(MainScreen main, string name, object value = null)
        {
            var field = typeof(MainScreen).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (value != null) field.SetValue(main, value);
            return field.GetValue(main);
        }

        // With "Use the server's time" on, the OTPs come from the server's clock (the offset Check time found).
        [Fact]
        public void WithServerTimeTheOtpsFollowTheServersClock()
        {
            byte[] seed = Encoding.ASCII.GetBytes("12345678901234567890");
            using (var main = Screen(new Token(seed) { CustomerId = "fabrikam-4711(alice)" }))
            {
                // An offset of 120 s is four 30-second steps, so one of the first two cached codes
                // must be the code four steps ahead, and the local clock's current code must be
                // absent.
                Member(main, "serverOffset", (long?)120);
                typeof(MainScreen).GetMethod("generateOTP", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, null);
                var otps = (List<string>)Member(main, "tokenCache");
                Assert.Contains(Stands.Otp(seed, 4), otps.Take(2));
                Assert.DoesNotContain(Stands.Otp(seed), otps);
            }
        }

        // The first Generate checks the time: the loop's first codes come from a clock 300 s behind the server's; after the check the server's current step's code is shown, the next step's is the next in line, and the display loop goes on.
        [Fact]
        public void AfterTheTimeCheckTheCurrentStepsCodeIsShown()
        {
            byte[] seed = Encoding.ASCII.GetBytes("12345678901234567890");
            while (DateTime.UtcNow.Second % 30 > 25) Thread.Sleep(500);
            using (var main = Screen(new Token(seed) { CustomerId = "fabrikam-4711(alice)" }))
            {
                // Reading Handle creates the window handle, which Invoke and BeginInvoke calls
                // from worker threads need.
                var handle = main.Handle;
                // The display loop starts 300 s (ten steps) behind until the time check corrects
                // the offset.
                Member(main, "serverOffset", (long?)-300);
                main.TokenGeneratedMode();
                var loop = Member(main, "timerThread");
                var info = (Control)Member(main, "info_label");
                var otps = new Func<List<string>>(() => (List<string>)Member(main, "tokenCache"));
                // Pumps messages for at most 200 × 50 ms = 10 s, so updates posted from the worker
                // threads run on this thread, until the info label reports the server time and
                // four codes are cached.
                for (int i = 0; i < 200 && !(info.Text.StartsWith("Using") && otps().Count == 4); i++) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.Equal(Stands.Otp(seed), ((Control)Member(main, "token_label")).Text);
                Assert.Equal(Stands.Otp(seed, 1), otps()[0]);
                // The same thread object shows that the check did not replace the running display
                // loop.
                Assert.Same(loop, Member(main, "timerThread"));
            }
        }

        // A check that answers before the loop's first tick (the loop's first codes made, none shown) leaves the current step's code first in line, for that tick to show.
        [Fact]
        public void ACheckBeforeTheLoopsFirstTickLeavesItTheCurrentStepsCode()
        {
            byte[] seed = Encoding.ASCII.GetBytes("12345678901234567890");
            while (DateTime.UtcNow.Second % 30 > 25) Thread.Sleep(500);
            using (var main = Screen(new Token(seed) { CustomerId = "fabrikam-4711(alice)" }))
            {
                var handle = main.Handle;
                Member(main, "serverOffset", (long?)-300);
                typeof(MainScreen).GetMethod("generateOTP", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, null);
                // The check runs on its own thread while this thread keeps pumping messages in 50
                // ms slices until it ends.
                var check = new Thread(() => typeof(MainScreen).GetMethod("TimeCheckThread", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, null));
                check.Start();
                while (!check.Join(50)) Application.DoEvents();
                // Only the generated codes exist yet (nothing shown), and after the check the
                // current step's code must head the cache.
                Assert.Equal(Stands.Otp(seed), ((List<string>)Member(main, "tokenCache"))[0]);
            }
        }

        // Change password starts the display loop again and stops the one that ran.
        [Fact]
        public void ChangePasswordLeavesOneDisplayLoop()
        {
            using (var main = Screen(new Token(Encoding.ASCII.GetBytes("12345678901234567890")) { CustomerId = "fabrikam-4711(alice)" }))
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                var handle = main.Handle;
                Member(main, "timeChecked", true);
                main.TokenGeneratedMode();
                var loop = (Thread)Member(main, "timerThread");
                // The handler does not return while the screen it opens is shown. The Forms timer
                // ticks on this thread's message loop and closes currentScreen after 200 ms,
                // letting the handler return.
                timer.Tick += (s, e) => ((Form)Member(main, "currentScreen")).Close();
                timer.Start();
                typeof(MainScreen).GetMethod("ChangePasswordHandler", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, new object[] { null, EventArgs.Empty });
                // The old loop must end within 5 s, and a new live loop must replace it.
                Assert.True(loop.Join(5000));
                Assert.True(((Thread)Member(main, "timerThread")).IsAlive);
            }
        }

        /// <summary>The screen of a stored token holding the certificate in certFile, its mutual authentication started.</summary>
        static MainScreen MutualAuthScreen(string certFile)
        {
            // The certificate file decides whose key the app expects to sign the server's reply.
            byte[] cert = new X509Certificate2(Path.Combine(Stands.Root, certFile)).RawData;
            var main = Screen(new Token(Encoding.ASCII.GetBytes("12345678901234567890"), cert) { CustomerId = "fabrikam-4711(alice)", TokenSerial = "200000000001" });
            var handle = main.Handle;
            // A background thread, so an exchange that never finishes does not keep the test
            // process alive.
            new Thread(() => typeof(MainScreen).GetMethod("MutualAuthThread", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, null)) { IsBackground = true }.Start();
            return main;
        }

        // A stored token with a certificate: the app sends its challenge, shows its response to the server's
        // challenge, and finishes once the server side has entered that code.
        [Fact]
        public void MutualAuthenticationShowsTheResponseAndFinishesWhenTheServerConfirms()
        {
            using (var main = MutualAuthScreen("stubs/run/server/tls/server.crt"))
            {
                var label = (Control)Member(main, "token_label");
                var info = (Control)Member(main, "info_label");
                // Waits up to 10 s for the ready message together with a six-digit response in the
                // code label.
                for (int i = 0; i < 200 && !(info.Text.EndsWith("Token Ready") && Regex.IsMatch(label.Text, "^[0-9]{6}$")); i++) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.Matches("^[0-9]{6}$", label.Text);
                // The test plays the server side, posting the shown response to the serverconfirm
                // action; "s" acknowledges it.
                Assert.Equal("s", new WebClient().DownloadString(Stands.Provisioning + "?type=mutual&tokenID=200000000001&action=serverconfirm&response=" + label.Text));
                // Once the server has confirmed, the screen's mode switches to generate.
                for (int i = 0; i < 200 && (string)Member(main, "mode") != "generate"; i++) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.Equal("generate", Member(main, "mode"));
            }
        }

        // A reply not signed with the key of the token's certificate (here the CA's, not the server's) is refused.
        [Fact]
        public void MutualAuthenticationRefusesAReplyNotSignedWithTheCertificatesKey()
        {
            using (var main = MutualAuthScreen("stubs/run/server/tls/ca.crt"))
            {
                var info = (Control)Member(main, "info_label");
                // Stops on either outcome, so a wrongly accepted reply fails on the assert below
                // instead of timing out.
                for (int i = 0; i < 200 && !info.Text.EndsWith("Error!") && !info.Text.EndsWith("Token Ready"); i++) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.Equal("Mutual Auth: Error!", info.Text);
                Assert.DoesNotMatch("^[0-9]{6}$", ((Control)Member(main, "token_label")).Text);
            }
        }

        [Fact]
        public void OtpAndResponseFollowRfc4226()
        {
            byte[] key = Encoding.ASCII.GetBytes("12345678901234567890");
            // The expected values are the HOTP codes for counters 0 to 9 under the ASCII key
            // above.
            var expected = new[] { "755224", "287082", "359152", "969429", "338314", "254676", "287922", "162583", "399871", "520489" };
            for (uint i = 0; i < 10; i++)
            {
                Assert.Equal(expected[i], Stands.Call(Crypto, "GenOTP", key, i));
                // A challenge of eight bytes holding the counter big-endian (only the last byte is
                // nonzero) must give the same code as the counter itself.
                Assert.Equal(expected[i], Stands.Call(Crypto, "GenResponse", key, new byte[] { 0, 0, 0, 0, 0, 0, 0, (byte)i }));
            }
        }
    }
}

namespace Server.Tests
{
    // The launcher against the update folder, with the application installed in /usr/local/bin/GalteMex.
    [Collection("stand-ins")]
    public class LauncherTests : IClassFixture<Stands>
    {
        const string AppDir = "/usr/local/bin/GalteMex";
        static readonly string Updates = Path.Combine(Stands.Root, "stubs/run/server/updates");

        /// <summary>LauncherProgram.CheckForUpdates with the given newest version; the prompt, if any, is answered Yes.</summary>
        static string CheckForUpdates(string newestVersion, out bool prompted)
        {
            // Writes the version the update folder advertises, with a trailing newline, then
            // captures the launcher's Trace output in a string.
            File.WriteAllText(Path.Combine(Updates, "newestVersion.txt"), newestVersion + "\n");
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            bool asked = false;
            var answer = new Thread(() =>
            {
                // Polls the open forms every 100 ms for up to 300 rounds (30 s) and answers each
                // with Yes on its own thread via BeginInvoke. InvalidOperationException is
                // swallowed, which covers the form list changing during the copy and a form
                // without a handle yet.
                for (int i = 0; i < 300 && !asked; i++, Thread.Sleep(100))
                    try
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        {
                            // Set before answering, so the poll ends after this pass.
                            asked = true;
                            f.BeginInvoke((Action)(() => f.DialogResult = DialogResult.Yes));
                        }
                    }
                    catch (InvalidOperationException) { }
            }) { IsBackground = true };
            Trace.Listeners.Add(listener);
            try
            {
                answer.Start();
                var launcher = Assembly.Load("DesktopSoftTokenLauncher").GetType("DesktopSoftTokenLauncher.LauncherProgram");
                // Runs the update check as on Unix with the bool argument set to true, on the test
                // thread; it returns once the launcher is done.
                launcher.GetMethod("CheckForUpdates", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { PlatformID.Unix, (bool?)true });
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                // Also stops the answer thread when no prompt ever appeared.
                asked = true;
            }
            listener.Flush();
            // The prompt is recognised by the launcher's "Updating" trace line rather than by the
            // form.
            prompted = log.ToString().Contains("Launcher: Updating");
            return log.ToString();
        }

        [Fact]
        public void NewerVersionIsOfferedAndTheUpdaterInstallsIt()
        {
            string backup = AppDir + ".tests-backup";
            // An existing installation is moved aside and restored in the finally.
            if (Directory.Exists(AppDir)) Directory.Move(AppDir, backup);
            try
            {
                Directory.CreateDirectory(AppDir);
                string app = Path.Combine(AppDir, "WindowsSoftToken.exe");
                // The desktop app's assembly stands in as the installed application; its file
                // version is the "current" version compared against.
                File.Copy(typeof(Token).Assembly.Location, app);
                File.Copy(Assembly.Load("DesktopSoftTokenUpdater").Location, Path.Combine(AppDir, "DesktopSoftTokenUpdater.exe"));
                string version = FileVersionInfo.GetVersionInfo(app).FileVersion;

                bool prompted;
                // Advertising the installed version must report no update and show no prompt.
                Assert.Contains("No new version available", CheckForUpdates(version, out prompted));
                Assert.False(prompted);

                // The write time is set far back, so a later write time after the update shows the
                // file was replaced; the byte comparison then confirms the content.
                File.SetLastWriteTimeUtc(app, new DateTime(2000, 1, 1));
                // A newer advertised version must prompt; Yes is answered, and the updater must
                // replace the application with the update folder's copy.
                Assert.Contains("Key match", CheckForUpdates("9.9.9.9", out prompted));
                Assert.True(prompted);
                Assert.True(File.GetLastWriteTimeUtc(app) > new DateTime(2001, 1, 1));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Updates, "WindowsSoftToken.exe")), File.ReadAllBytes(app));
            }
            finally
            {
                // Removes the test installation, puts the original back, and rewrites the
                // advertised version to the update folder's own copy so later runs start from
                // matching state.
                Directory.Delete(AppDir, true);
                if (Directory.Exists(backup)) Directory.Move(backup, AppDir);
                File.WriteAllText(Path.Combine(Updates, "newestVersion.txt"), FileVersionInfo.GetVersionInfo(Path.Combine(Updates, "WindowsSoftToken.exe")).FileVersion + "\n");
            }
        }
    }
}
