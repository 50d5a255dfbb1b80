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
using DesktopSoftToken;
using Xunit;

namespace Server.Tests
{
    /// <summary>Starts the stand-ins (stubs/start.sh: slapd, the site, the GalteMex server stand-in, nginx) unless they answer.</summary>
    public class Stands
    {
        internal static readonly string Root = FindRoot();
        internal const string Provisioning = "http://mobile.fabrikam.example/5a/Default.aspx";

        public Stands()
        {
            try { new WebClient().DownloadString("https://mobile.galtemex.example/4/time"); }
            catch (WebException)
            {
                var start = Process.Start(new ProcessStartInfo("bash", "stubs/start.sh") { WorkingDirectory = Root, UseShellExecute = false });
                start.WaitForExit();
                Assert.Equal(0, start.ExitCode);
            }
        }

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Security.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>An attribute of the one directory entry the filter finds.</summary>
        internal static string Ldap(string filter, string attribute)
        {
            using (var root = new DirectoryEntry("LDAP://127.0.0.1:389/dc=fabrikam,dc=example"))
            using (var searcher = new DirectorySearcher(root, filter, new[] { attribute }))
                return searcher.FindOne().Properties[attribute][0].ToString();
        }

        internal static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        internal static object Call(Type type, string method, params object[] args)
        {
            try { return type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        internal static string Otp(byte[] seed, int stepsFromNow = 0)
        {
            long step = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30 + stepsFromNow;
            return (string)Call(typeof(Token).Assembly.GetType("DesktopSoftToken.Crypto"), "GenOTP", seed, (uint)step);
        }
    }

    [Collection("stand-ins")]
    public class ApiTests : IClassFixture<Stands>
    {
        static readonly Type ApiClient = Type.GetType("GalteMex.SoftTokens.Website.Intranet.ApiClient, GalteMex.SoftTokens.Website.Intranet");
        static readonly Type ApiConfig = ApiClient.Assembly.GetType("GalteMex.SoftTokens.Website.Intranet.ApiConfig");
        const string AlicesToken = "(&(objectClass=galtemexToken)(galtemexAssignedUser=cn=Alice Andrews,ou=Users,dc=fabrikam,dc=example))";

        /// <summary>Sets what the site's web.config gives ApiConfig.Parse, and forgets the session.</summary>
        internal static void Configure(string servers, string key = "00112233445566778899aabbccddeeff")
        {
            ApiConfig.GetProperty("Servers", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, servers.Split(',').ToList());
            ApiConfig.GetProperty("ClientKey", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Stands.Hex(key));
            ApiConfig.GetField("parsed_s", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
            ApiClient.GetProperty("Session", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            ApiClient.GetProperty("CurrentServer", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        }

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
            Assert.True(Api("List", out result, Stands.Ldap("(sAMAccountName=alice)", "entryUUID"), null));
            Assert.Equal("{\"result\":\"success\",\"details\":[\"" + Stands.Ldap(AlicesToken, "galtemexSerial") + "\"]}", result);
            Assert.True(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.Contains("no tokens found", result);
            byte[] AliceSeed = Stands.Hex(Stands.Ldap(AlicesToken, "galtemexSeed"));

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
            Assert.True(Api("AnonVerifyOtp", out result, "alice", Stands.Otp(Stands.Hex(Stands.Ldap(AlicesToken, "galtemexSeed")))));
            Assert.Equal("Verified OK", result);
        }

        [Fact]
        public void HardTokenOtpIsVerifiedBySerialAndAYubikeyOtpFindsNoToken()
        {
            Configure("mobile.galtemex.example");
            string result;
            Assert.True(Api("Verify", out result, "200000000001", Stands.Otp(Encoding.ASCII.GetBytes("12345678901234567890")), "otp", "token"));
            Assert.Equal("{\"result\":\"success\",\"details\":\"'token':'200000000001'\"}", result);
            Assert.True(Api("Verify", out result, "alice", "cccccccbcjdifctrndncchkftchjlnbhvhtugdljibej", "otp", ""));
            Assert.DoesNotContain("success", result);
        }

        [Fact]
        public void StaleSessionIsRenewedOnce()
        {
            Configure("mobile.galtemex.example");
            ApiClient.GetProperty("Session", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "expired");
            string result;
            Assert.True(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.NotEqual("expired", ApiClient.GetProperty("Session", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        [Fact]
        public void ChallengeFailsOverToTheNextServerAndUnreachableServersCutConnectivity()
        {
            string result;
            Configure("mobile.galtemex.example:1,mobile.galtemex.example");
            Assert.True(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.Equal(1, ApiClient.GetProperty("CurrentServer", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));

            Configure("mobile.galtemex.example:1");
            Assert.False(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.False((bool)ApiClient.GetProperty("Connectivity", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        [Fact]
        public void WrongClientKeyIsReportedAsSuch()
        {
            Configure("mobile.galtemex.example", "ffffffffffffffffffffffffffffffff");
            string result;
            Assert.False(Api("List", out result, Guid.Empty.ToString(), null));
            Assert.Equal("NewSession failed. ClientKey is likely to be invalid.", result);
        }

        [Fact]
        public void ParseApiJsonKeepsNestedValuesAndTurnsTransportErrorsIntoNull()
        {
            var parsed = (Dictionary<string, string>)Stands.Call(ApiClient, "ParseApiJson", "{\"result\":\"success\", \"details\":[\"1\",\"2\"]}");
            Assert.Equal("[\"1\",\"2\"]", parsed["details"]);
            Assert.Null(Stands.Call(ApiClient, "ParseApiJson", "{\"details\":\"a webexception for server x\"}"));
            Assert.Throws<FormatException>(() => Stands.Call(ApiClient, "ParseApiJson", "<html>"));
        }
    }

    [Collection("stand-ins")]
    public class DesktopTests : IClassFixture<Stands>
    {
        static readonly Type Program = typeof(Token).Assembly.GetType("DesktopSoftToken.DesktopSoftTokenProgram");
        static readonly Type Util = typeof(Token).Assembly.GetType("DesktopSoftToken.Util");
        static readonly Type Crypto = typeof(Token).Assembly.GetType("DesktopSoftToken.Crypto");

        static string Code(out RSACryptoServiceProvider rsa)
        {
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
            using (var des = new TripleDESCryptoServiceProvider { Key = Stands.Hex(Stands.Ldap("(objectClass=galtemexConfiguration)", "galtemexKEK")), IV = new byte[8] })
                data = des.CreateEncryptor().TransformFinalBlock(seed, 0, seed.Length);
            var form = new NameValueCollection { { "id", code }, { "userName", "alice" }, { "tokenSerial", serial }, { "customerId", "fabrikam-4711" },
                { "data", (string)Stands.Call(Util, "URLencode", data) }, { "passwordProtected", passwordProtected },
                { "minPasswordLength", min.ToString() }, { "maxPasswordLength", "8" }, { "numericPassword", "true" } };
            if (cert != null) form.Add("cert", (string)Stands.Call(Util, "URLencode", cert));
            return Encoding.ASCII.GetString(new WebClient().UploadValues(Stands.Provisioning + "?type=intranet&action=send", form));
        }

        static Token Poll(RSACryptoServiceProvider rsa, string code)
        {
            Program.GetField("ThemeDataPath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Path.Combine(Path.GetTempPath(), "server-tests-theme") + "/");
            return (Token)Stands.Call(Program, "PollToken", rsa, code);
        }

        [Fact]
        public void DesktopProvisioningDeliversSeedCertSettingsAndThemeWhoseOtpsTheApiAccepts()
        {
            RSACryptoServiceProvider rsa;
            string code = Code(out rsa);
            Assert.Null(Poll(rsa, code));

            byte[] seed = Stands.Hex(Stands.Ldap("(galtemexSerial=200000000003)", "galtemexSeed"));
            byte[] cert = new X509Certificate2(Path.Combine(Stands.Root, "stubs/run/server/tls/server.crt")).RawData;
            Assert.Equal("s", Send(code, "200000000003", seed, cert, "optional", 4));

            Token token = Poll(rsa, code);
            Assert.Equal(seed, Seed(token));
            Assert.Equal(cert, token.Cert);
            Assert.Equal("fabrikam-4711(alice)", token.CustomerId);
            Assert.Equal("200000000003", token.TokenSerial);
            Assert.Equal(new[] { "#2E7D32", "#1B5E20" }, token.Gradient);
            Assert.Equal("optional", token.isPassword);
            Assert.Equal(4, token.passwordMinLength);
            Assert.True(token.isNumericPassword);

            ApiTests.Configure("mobile.galtemex.example");
            string result;
            Assert.True(ApiTests.Api("Verify", out result, "200000000003", Stands.Otp(Seed(token)), "otp", "token"));
            Assert.Contains("success", result);
        }

        static byte[] Seed(Token token)
        {
            return (byte[])typeof(Token).GetMethod("GetDecryptedSeed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(token, new object[] { null, false });
        }

        [Fact]
        public void RequiredPasswordWithoutMinimumNeedsAtLeastOneCharacter()
        {
            RSACryptoServiceProvider rsa;
            string code = Code(out rsa);
            Assert.Equal("s", Send(code, "200000000002", new byte[20], null, "required", 0));
            Token token = Poll(rsa, code);
            Assert.Equal("required", token.isPassword);
            Assert.Equal(1, token.passwordMinLength);
            Assert.Null(token.Cert);
        }

        [Fact]
        public void MutualAuthenticationFinishesOnceTheServerHasTheAppsResponse()
        {
            byte[] seed = Encoding.ASCII.GetBytes("12345678901234567890");
            string load(string query) { return new WebClient().DownloadString(Stands.Provisioning + "?type=mutual&tokenID=200000000001&" + query); }
            byte[] challenge = new byte[32];
            new Random().NextBytes(challenge);
            Assert.Equal("s", load("action=apprequest&challenge=" + Stands.Call(Util, "URLencode", challenge)));
            string[] check = load("action=appcheck").Substring(1).Split(' ');
            Assert.Equal(Stands.Call(Crypto, "GenResponse", seed, challenge), check[0]);
            string response = (string)Stands.Call(Crypto, "GenResponse", seed, (byte[])Stands.Call(Util, "URLdecode", check[1]));
            Assert.StartsWith("f", load("action=appfinalise"));
            Assert.StartsWith("f", load("action=serverconfirm&response=" + (response == "000000" ? "000001" : "000000")));
            Assert.Equal("s", load("action=serverconfirm&response=" + response));
            Assert.Equal("s", load("action=appfinalise"));
        }

        [Fact]
        public void OtpAndResponseFollowRfc4226()
        {
            byte[] key = Encoding.ASCII.GetBytes("12345678901234567890");
            var expected = new[] { "755224", "287082", "359152", "969429", "338314", "254676", "287922", "162583", "399871", "520489" };
            for (uint i = 0; i < 10; i++)
            {
                Assert.Equal(expected[i], Stands.Call(Crypto, "GenOTP", key, i));
                Assert.Equal(expected[i], Stands.Call(Crypto, "GenResponse", key, new byte[] { 0, 0, 0, 0, 0, 0, 0, (byte)i }));
            }
        }
    }
}
