/*
 * xUnit tests that run the DesktopSoftToken program in-process: its token store, its forms, its
 * saved settings and the provisioning exchange. The static constructor points the XDG folders at a
 * scratch directory once. Each test instance empties the store in its constructor and resets the
 * settings in Dispose. The helpers save and open tokens, and drive the forms by reading their
 * private fields and calling their click handlers through reflection. Serve starts a loopback HTTP
 * listener that tests use as the configured proxy and, for provisioning, as the server itself. The
 * tests run one at a time because they share static program state such as CurrentToken, Password,
 * Settings.Default and the registry key of the FIPS test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DesktopSoftToken;
using Microsoft.Win32;
using Xunit;
using Settings = DesktopSoftToken.Properties.Settings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopSoftToken.Tests
{
    // The forms need a display: run under xvfb-run.
    public class DesktopSoftTokenTests : IDisposable
    {
        /// <summary>
        /// Twenty ASCII bytes; every stored token is built from a copy of it, and the expected OTPs
        /// "755224" and "287082" are its values at counters 0 and 1.
        /// </summary>
        static readonly byte[] Seed = Encoding.ASCII.GetBytes("12345678901234567890");

        /// <summary>
        /// A static constructor runs once, before the first test instance is created, so the
        /// variables are set before any test touches the store or the settings.
        /// </summary>
        static DesktopSoftTokenTests()
        {
            // Token store, data-protection keys and user settings go to a scratch folder, not the user's.
            string home = Path.Combine(Path.GetTempPath(), "dst-tests");
            // Clears what an earlier run left; Directory.Delete throws on a missing folder, hence
            // the check.
            if (Directory.Exists(home))
                Directory.Delete(home, true);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty token
        /// store.
        /// </summary>
        public DesktopSoftTokenTests()
        {
            Util.ResetStore();
        }

        /// <summary>
        /// Runs after each test and returns Settings.Default to its defaults, so proxy, port and
        /// serverTime values set by one test do not carry into the next.
        /// </summary>
        public void Dispose()
        {
            Settings.Default.Reset();
        }

        /// <summary>
        /// Saves a token for customerId under the password and leaves it as CurrentToken, so a test
        /// that needs another current token must set it afterwards; Store("alice", "pw") saves
        /// serial "DSTalice". The seed is cloned so nothing done to the token's array can change
        /// Seed, which later asserts compare against.
        /// </summary>
        static Token Store(string customerId, string password, bool v5 = true)
        {
            var token = new Token((byte[])Seed.Clone()) { CustomerId = customerId, TokenSerial = "DST" + customerId, V5 = v5 };
            DesktopSoftTokenProgram.CurrentToken = token;
            Assert.True(DesktopSoftTokenProgram.SaveCurrentToken(password));
            return token;
        }

        /// <summary>
        /// Reloads the stored token and decrypts its seed; a wrong password gives null, and
        /// unableProcess is dropped. LoadToken can return null (see TruncatedTokenFileIsNotLoaded),
        /// and then this call throws.
        /// </summary>
        static byte[] Open(string customerId, string password)
        {
            bool unableProcess;
            return DesktopSoftTokenProgram.LoadToken(customerId).GetDecryptedSeed(password, out unableProcess);
        }

        /// <summary>
        /// The placeholder current token of the no-token state; tests recognise it by its "notoken"
        /// customer id.
        /// </summary>
        static void NoToken()
        {
            DesktopSoftTokenProgram.CurrentToken = new Token(DesktopSoftTokenProgram.TEST_TOKEN_SEED, null) { CustomerId = "notoken" };
        }

        /// <summary>
        /// Reads a private instance field declared on the screen's own type; a renamed field makes
        /// GetField return null, and the test then fails with a NullReferenceException at run time,
        /// not at compile time.
        /// </summary>
        static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Calls a private event handler as a click would, with a null sender and without showing
        /// the form; an exception thrown inside reaches the test wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static void Click(Form screen, string handler)
        {
            screen.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(screen, new object[] { null, EventArgs.Empty });
        }

        static void Type(Form screen, string textBox, string text)
        {
            ((TextBox)Field(screen, textBox)).Text = text;
        }

        // A tiny HTTP server standing as the proxy of the settings: answers every request line.
        static int Serve(Func<string, string> answer, List<string> requests)
        {
            // Port 0 lets the system pick a free port, which Serve returns so the test can put it
            // into the proxy settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread does not keep the test process alive; it serves one connection
            // at a time, and each reply closes its connection.
            new Thread(() =>
            {
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        string line = reader.ReadLine();
                        // Skips the headers up to the blank line; a request body is never read, so
                        // only body-less requests such as GET and CONNECT are answered as
                        // intended.
                        while (!String.IsNullOrEmpty(reader.ReadLine())) { }
                        lock (requests) requests.Add(line);
                        string body = line.StartsWith("CONNECT") ? null : answer(line.Split(' ')[1]);
                        // Content-Length counts UTF-8 bytes, not characters, so a non-ASCII body
                        // is still framed correctly.
                        byte[] reply = Encoding.UTF8.GetBytes(body == null ? "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                            : "HTTP/1.1 200 OK\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                        stream.Write(reply, 0, reply.Length);
                    }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// A plain-HTTP address: requests to it pass through the proxy in the clear, so Serve can
        /// read and answer the full URL, which a TLS address would hide inside a CONNECT tunnel.
        /// </summary>
        const string PlainProvisioningUrl = "http://mobile.fabrikam.example/5a/Default.aspx";

        /// <summary>
        /// Changes the settings in memory only, without Save; Dispose resets them after the test.
        /// </summary>
        static void UseProxy(int port)
        {
            Settings.Default.UseProxy = true;
            Settings.Default.ProxyAddress = "127.0.0.1";
            Settings.Default.ProxyPort = port;
        }

        [Fact]
        public void NoStoredTokenStartsInInitialiseMode()
        {
            Assert.Equal(0, DesktopSoftTokenProgram.getTokenNumber());
            NoToken();
            // With only the placeholder token, MainScreen(0) must come up in the "initialize"
            // mode.
            using (var main = new MainScreen(0))
                Assert.Equal("initialize", Field(main, "mode"));
        }

        // The seed opens with the right password only; OTPs are HOTP over 30-second steps.
        [Fact]
        public void StoredTokenGivesOtpsOnlyForTheRightPassword()
        {
            Store("alice", "secret1");
            Assert.Null(Open("alice", "wrong"));
            byte[] seed = Open("alice", "secret1");
            Assert.Equal(Seed, seed);
            Assert.Equal("755224", Crypto.GenOTP(seed, 0));
            Assert.Equal("287082", Crypto.GenOTP(seed, 1));

            NoToken();
            using (var main = new MainScreen(0))
            using (var verify = new VerifyPasswordScreen(main))
            {
                // Swaps in the stored token after MainScreen is built from the placeholder.
                // Password is cleared first, so the final null check shows that a wrong password
                // did not set it.
                DesktopSoftTokenProgram.CurrentToken = DesktopSoftTokenProgram.LoadToken("alice");
                DesktopSoftTokenProgram.Password = null;
                Type(verify, "passwordTextBox", "wrong");
                Click(verify, "okButton_Click");
                Assert.Equal("Wrong password", ((Label)Field(verify, "messageLabel")).Text);
                Assert.Null(DesktopSoftTokenProgram.Password);
            }
        }

        [Fact]
        public void ChangePasswordReplacesTheOldOne()
        {
            Store("alice", "old");
            // The text boxes keep their values between clicks, so each step below changes only the
            // field it tests.
            using (var screen = new ChangePasswordScreen(null))
            {
                Type(screen, "oldPasswordTextBox", "wrong");
                Type(screen, "newPasswordTextBox", "new");
                Type(screen, "confirmTextBox", "new");
                Click(screen, "okButton_Click");
                Assert.Equal("The old password is wrong", ((Label)Field(screen, "messageLabel")).Text);

                Type(screen, "oldPasswordTextBox", "old");
                Type(screen, "confirmTextBox", "other");
                Click(screen, "okButton_Click");
                Assert.Equal("The passwords do not match", ((Label)Field(screen, "messageLabel")).Text);
                // A mismatch leaves the stored file unchanged: the old password still opens it.
                Assert.NotNull(Open("alice", "old"));

                Type(screen, "confirmTextBox", "new");
                Click(screen, "okButton_Click");
            }
            // After a successful change, the program's Password is the new one, the old password
            // no longer opens the file, and the new one gives the same seed.
            Assert.Equal("new", DesktopSoftTokenProgram.Password);
            Assert.Null(Open("alice", "old"));
            Assert.Equal(Seed, Open("alice", "new"));
        }

        // Two tokens listed; deleting the current one falls back to the no-token state.
        [Fact]
        public void TokenManagementListsAndDeletes()
        {
            // Alice is stored last and so becomes current; NoToken then makes MainScreen start
            // from the placeholder before alice is loaded back as current.
            Store("bob", "pw2");
            Store("alice", "pw1");
            NoToken();
            using (var main = new MainScreen(0))
            {
                DesktopSoftTokenProgram.CurrentToken = DesktopSoftTokenProgram.LoadToken("alice");
                using (var screen = new TokenManagementScreen(main))
                {
                    var list = (ListBox)Field(screen, "tokenListBox");
                    // Sorted before the comparison, since this test does not check the list's
                    // order.
                    Assert.Equal(new[] { "alice", "bob" }, list.Items.Cast<string>().OrderBy(s => s));
                    list.SelectedItem = "bob";
                    // Deleting a token that is not current leaves the current one as it is.
                    Click(screen, "deleteButton_Click");
                    Assert.Equal("alice", DesktopSoftTokenProgram.CurrentToken.CustomerId);
                    list.SelectedItem = "alice";
                    // Deleting the current and last token switches to the "notoken" placeholder
                    // and puts MainScreen back in "initialize" mode, as asserted below.
                    Click(screen, "deleteButton_Click");
                    Assert.Empty(list.Items);
                }
                Assert.Equal("notoken", DesktopSoftTokenProgram.CurrentToken.CustomerId);
                Assert.Equal("initialize", Field(main, "mode"));
            }
            Assert.Empty(DesktopSoftTokenProgram.getTokenNames());
        }

        // Saved settings; LoadURL goes through the proxy; serverTime moves the OTP counter.
        [Fact]
        public void SettingsAreSavedAndUsed()
        {
            var requests = new List<string>();
            // Answers "1234" to every plain request, so LoadURL's result shows the reply came from
            // this proxy.
            int port = Serve(path => "1234", requests);
            using (var screen = new SettingScreen(null))
            {
                ((CheckBox)Field(screen, "useProxyCheckBox")).Checked = true;
                Type(screen, "proxyAddressTextBox", "127.0.0.1");
                ((NumericUpDown)Field(screen, "proxyPortUpDown")).Value = port;
                ((CheckBox)Field(screen, "serverTimeCheckBox")).Checked = false;
                Click(screen, "saveButton_Click");
            }
            // Reload rereads the persisted values, so the asserts below check what the screen
            // saved, not what is held in memory.
            Settings.Default.Reload();
            Assert.True(Settings.Default.UseProxy);
            Assert.Equal(port, Settings.Default.ProxyPort);
            Assert.False(Settings.Default.serverTime);

            Assert.Equal("1234", Util.LoadURL(PlainProvisioningUrl));
            // Single also proves that exactly one request went out; the absolute URL on the
            // request line shows it went through the proxy.
            Assert.Equal("GET " + PlainProvisioningUrl + " HTTP/1.1", requests.Single());

            NoToken();
            using (var main = new MainScreen(0))
            {
                // Stored after MainScreen is built, so alice becomes current under the open
                // screen, with its password set for generateOTP.
                Store("alice", "pw");
                DesktopSoftTokenProgram.Password = "pw";
                // A server clock one hour ahead; with serverTime on, the expected counter moves by
                // 3600 / 30 = 120 steps.
                typeof(MainScreen).GetField("serverOffset", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, (long?)3600);
                foreach (bool serverTime in new[] { false, true })
                {
                    Settings.Default.serverTime = serverTime;
                    // For example, at 1,000,000,020 seconds since 1970 the counter is 33,333,334
                    // without the offset and 1,000,003,620 / 30 = 33,333,454 with it.
                    long counter = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + (serverTime ? 3600 : 0)) / 30;
                    typeof(MainScreen).GetMethod("generateOTP", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null);
                    var cache = (List<string>)Field(main, "tokenCache");
                    // The next step's OTP is accepted too, because a 30-second boundary can pass
                    // between computing counter and running generateOTP.
                    Assert.Contains(cache[0], new[] { Crypto.GenOTP(Seed, (uint)counter), Crypto.GenOTP(Seed, (uint)counter + 1) });
                }
            }
        }

        // About, and the FileVersion the launcher compares.
        [Fact]
        public void AboutShowsProductAndVersion()
        {
            // The expected text tracks the assembly version; it must change whenever the version
            // does.
            using (var about = new AboutScreen())
                Assert.Contains("Version 5.1.0.0", ((Label)Field(about, "productLabel")).Text);
        }

        // An older-format file is rewritten in the V5 format on the first right password.
        [Fact]
        public void OlderFormatTokenIsUpgradedOnTheRightPassword()
        {
            Store("old", "pw", v5: false);
            Token token = DesktopSoftTokenProgram.LoadToken("old");
            Assert.False(token.V5);
            bool unableProcess;
            // A wrong password must not trigger the upgrade: the file still lacks the V5 prolog
            // afterwards.
            Assert.Null(token.GetDecryptedSeed("wrong", out unableProcess));
            Assert.False(Util.ReadIsolatedFileString("old/token.json").StartsWith(Token.V5Prolog));

            // The right password upgrades both the loaded token and the file, and a fresh load
            // also sees V5.
            Assert.Equal(Seed, token.GetDecryptedSeed("pw", out unableProcess));
            Assert.True(token.V5);
            Assert.StartsWith(Token.V5Prolog, Util.ReadIsolatedFileString("old/token.json"));
            Assert.True(DesktopSoftTokenProgram.LoadToken("old").V5);
            Assert.Equal(Seed, Open("old", "pw"));

            // A password of 32 bytes or more (and, on .NET, one under 8) still makes a key Rijndael takes.
            Store("long", new string('p', 32), v5: false);
            Assert.Equal(Seed, Open("long", new string('p', 32)));
        }

        // A leftover .v5 side file replaces token.json and is removed.
        [Fact]
        public void V5SideFileIsRestoredOnLoad()
        {
            Store("alice", "pw");
            // A good token file is copied into the .v5 side file and token.json is overwritten
            // with "{}". Loading must then use the side file's content, write it back as
            // token.json and delete the side file.
            string content = Util.ReadIsolatedFileString("alice/token.json");
            Util.WriteIsolatedFileString("alice/token.json.v5", content);
            Util.WriteIsolatedFileString("alice/token.json", "{}");
            Assert.Equal(Seed, Open("alice", "pw"));
            Assert.Equal(content, Util.ReadIsolatedFileString("alice/token.json"));
            Assert.Empty(Util.Store.GetFileNames("alice/token.json.v5"));
        }

        // Under the FIPS policy an older-format token cannot be opened or re-protected; V5 still works.
        [Fact]
        public void FipsModeRefusesOlderFormatOnly()
        {
            Store("old", "pw", v5: false);
            Store("new", "pw");
            const string lsa = @"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy";
            // Sets the policy value that Util.GetFipsMode reports, as the asserts before and after
            // show.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(lsa))
                key.SetValue("Enabled", 1);
            try
            {
                Assert.True(Util.GetFipsMode());
                bool unableProcess;
                Token old = DesktopSoftTokenProgram.LoadToken("old");
                Assert.Null(old.GetDecryptedSeed("pw", out unableProcess));
                // unableProcess being set, not just the null result, marks the refusal as one of
                // policy rather than of password.
                Assert.True(unableProcess);
                DesktopSoftTokenProgram.CurrentToken = old;
                // Re-protecting the older-format token under a new password is refused as well.
                Assert.False(DesktopSoftTokenProgram.SaveCurrentToken("pw2", "pw"));
                Assert.Equal(Seed, Open("new", "pw"));
            }
            finally
            {
                // Deleted in finally so a failing assert cannot leave FIPS mode on for later
                // tests; the last assert confirms that it is off.
                Registry.LocalMachine.DeleteSubKey(lsa);
            }
            Assert.False(Util.GetFipsMode());
        }

        // Installing (the installer object is built) keeps the tokens; uninstalling empties the store.
        [Fact]
        public void UninstallEmptiesTheTokenStore()
        {
            Store("alice", "pw");
            Store("bob", "pw");
            // Constructing the installer alone must leave both tokens in place.
            var installer = new DesktopSoftToken.Installer();
            Assert.Equal(2, DesktopSoftTokenProgram.getTokenNumber());
            installer.Uninstall(new Hashtable());
            Assert.Empty(DesktopSoftTokenProgram.getTokenNames());
        }

        // A token file cut short is reported (the message is closed here) and not loaded.
        [Fact]
        public void TruncatedTokenFileIsNotLoaded()
        {
            Util.WriteIsolatedFileString("alice/token.json", "{\"customerId\":\"al");
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // OpenForms is copied with ToList first, because closing a form while enumerating
                // the collection would change it. Each 200 ms tick closes whatever forms are open,
                // so the reported message cannot block LoadToken's return.
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
                timer.Start();
                Assert.Null(DesktopSoftTokenProgram.LoadToken("alice"));
            }
        }

        // GetCode sends the RSA public key, PollToken unwraps the seed
        // and takes the password settings of the "done" answer.
        [Fact]
        public void ProvisioningUnwrapsTheSeedFromTheServer()
        {
            // A local struct that the server lambda captures, so the key taken from the "new"
            // request is still there for the later "query" request.
            RSAParameters key = default(RSAParameters);
            var requests = new List<string>();
            UseProxy(Serve(path =>
            {
                string query = path.Substring(path.IndexOf('?') + 1);
                if (query.Contains("action=new"))
                {
                    // The data runs from "data=" to the end of the query: an int32 modulus length
                    // at offset 0, the modulus from offset 8, and the exponent in the remaining
                    // bytes. The int at offset 4 is not used here.
                    byte[] data = Util.URLdecode(query.Substring(query.IndexOf("data=") + 5));
                    key.Modulus = data.Skip(8).Take(BitConverter.ToInt32(data, 0)).ToArray();
                    key.Exponent = data.Skip(8 + key.Modulus.Length).ToArray();
                    // The leading 's' marks success; GetCode returns the rest, "CODE42".
                    return "sCODE42";
                }
                if (query.Contains("action=query"))
                {
                    var rsa = new RSACryptoServiceProvider();
                    rsa.ImportParameters(key);
                    // The seed is encrypted with the program's public key and OAEP padding (true),
                    // then encoded as Util.URLencode writes it.
                    return "s" + Util.URLencode(rsa.Encrypt(Seed, true));
                }
                // Here passwordSettings is a JSON object. Its minPasswordLength of 0 is expected
                // to come back as a passwordMinLength of 1.
                if (query.Contains("action=done"))
                    return "{\"customerId\":\"Fabrikam\",\"tokenSerial\":\"DST1\",\"userName\":\"alice\",\"themeVersion\":\"1\","
                        + "\"passwordSettings\":{\"requirePassword\":true,\"minPasswordLength\":0,\"maxPasswordLength\":8,\"numericPassword\":true}}";
                // Any other request gets "f", a failure answer.
                return "f";
            }, requests));

            // The provisioning server is reached over TLS: the proxy on the way sees only the tunnel, not the key.
            RSACryptoServiceProvider provider = null;
            bool worked;
            // The result and worked are ignored here; only the recorded CONNECT request matters.
            DesktopSoftTokenProgram.GetCode(ref provider, out worked);
            Assert.Equal("CONNECT mobile.fabrikam.example:443 HTTP/1.1", requests.Single());

            // The exchange itself, with this proxy standing as the server over plain HTTP.
            FieldInfo url = typeof(DesktopSoftTokenProgram).GetField("BASE_PROVISIONING_URL", BindingFlags.Static | BindingFlags.NonPublic);
            // BASE_PROVISIONING_URL is a private static field. It is replaced with the plain URL
            // and restored in finally, so later tests see the shipped value.
            string shipped = (string)url.GetValue(null);
            url.SetValue(null, PlainProvisioningUrl);
            // An earlier theme of the account, where SaveTheme puts it, is found and removed.
            string oldTheme = DesktopSoftTokenProgram.ThemeDataPath + "Fabrikam(alice)";
            // The folder must be gone after PollToken, as the assert after the exchange checks.
            Directory.CreateDirectory(oldTheme);
            Token token;
            try
            {
                // provider goes on to PollToken, which needs the private key matching the public
                // key sent with action=new to unwrap the seed.
                Assert.Equal("CODE42", DesktopSoftTokenProgram.GetCode(ref provider, out worked));
                Assert.True(worked);
                token = DesktopSoftTokenProgram.PollToken(provider, "CODE42");
            }
            finally { url.SetValue(null, shipped); }
            Assert.False(Directory.Exists(oldTheme));

            Assert.Contains(requests, r => r.Contains("?type=device&action=query&id=CODE42"));
            // The customer id combines the answer's customerId and userName, "Fabrikam" and
            // "alice".
            Assert.Equal("Fabrikam(alice)", token.CustomerId);
            Assert.Equal("DST1", token.TokenSerial);
            // requirePassword true in the answer gives "required".
            Assert.Equal("required", token.isPassword);
            Assert.Equal(1, token.passwordMinLength);
            Assert.Equal(8, token.passwordMaxLength);
            Assert.True(token.isNumericPassword);
            bool unableProcess;
            // A freshly provisioned token opens with a null password.
            Assert.Equal(Seed, token.GetDecryptedSeed(null, out unableProcess));
        }
    }
}
