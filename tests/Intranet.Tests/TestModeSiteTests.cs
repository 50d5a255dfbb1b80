/*
 * Runs the site as a separate process through a bash script and drives its test-mode page over
 * HTTP. RunningSite is shared by the tests of the class as an xunit class fixture. It finds the
 * repository root, starts the site and stops it on dispose only if the status check showed it was
 * down. Post first loads the page to read its session id and collect cookies, then posts the
 * action form as the page's client does and returns the raw reply. Mail is checked by counting new
 * files under stubs/run/site/mail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace Intranet.Tests
{
    /// <summary>Starts the site (stubs/site/site.sh: nginx + fastcgi-mono-server4) unless it already runs:
    /// the test-mode copy on :8090, or production (web.config) on :8080.</summary>
    public class RunningSite : IDisposable
    {
        public readonly string Url;
        public readonly string Root;
        private readonly bool started;
        private readonly string mode;

        private readonly int port;

        public RunningSite() : this("test") { }

        /// <summary>port (not 0): a copy of its own on that port, its files in stubs/run/site-PORT.</summary>
        protected RunningSite(string mode, int port = 0)
        {
            this.mode = mode;
            this.port = port;
            Url = port != 0 ? "http://localhost:" + port + "/" : mode == "test" ? "http://localhost:8090/" : "http://localhost:8080/";
            Root = Path.GetDirectoryName(typeof(RunningSite).Assembly.Location);
            while (!File.Exists(Path.Combine(Root, "Security.slnx"))) Root = Path.GetDirectoryName(Root);
            // A non-zero status means the site was not running, so this fixture owns it and
            // Dispose stops it; a site that was already up is left running.
            started = Run("status") != 0;
            Assert.Equal(0, Run("start"));  // also (re)starts the SMTP stand-in the site shares with the other mode
        }

        public int Run(string verb, string script = "stubs/site/site.sh")
        {
            var psi = new ProcessStartInfo("bash", script + " " + verb) { WorkingDirectory = Root, UseShellExecute = false };
            psi.EnvironmentVariables["SITE_MODE"] = mode;
            // A copy on its own port gets a separate run directory and a FastCGI port 1000 higher,
            // so port 8095 uses stubs/run/site-8095 and FastCGI port 9095 and can run beside the
            // default copy.
            if (port != 0)
            {
                psi.EnvironmentVariables["SITE_RUN"] = Root + "/stubs/run/site-" + port;
                psi.EnvironmentVariables["SITE_PORT"] = port.ToString();
                psi.EnvironmentVariables["SITE_FCGI_PORT"] = (port + 1000).ToString();
            }
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose() { if (started) Run("stop"); }
    }

    /// <summary>The test-mode actions, tried over HTTP as the page's client does: form fields,
    /// X-Requested-With and the session id from the page, cookies kept.</summary>
    public class TestModeSiteTests : IClassFixture<RunningSite>
    {
        private readonly RunningSite site;
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly HttpClient http;

        public TestModeSiteTests(RunningSite site)
        {
            this.site = site;
            // The shared container lets the session cookie from the page GET go with the following
            // POST, and lets LogoutClearsTheCookies inspect what the site set.
            http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(site.Url), Timeout = TimeSpan.FromMinutes(2) };
        }

        private string Get(string path) => http.GetStringAsync(path).Result;

        private string Post(string path, string action, string sessionId = null, params string[] fields)
        {
            // Each post first loads the page and pulls the session id out of its inline script,
            // which also sets the session cookie; a given sessionId replaces the one read.
            string sid = Regex.Match(Get(path), "var sessionID = '([^']*)'").Groups[1].Value;
            var form = new List<KeyValuePair<string, string>> { Kv("action", action), Kv("sessionID", sessionId ?? sid) };
            // Fields come in name, value pairs; theory rows with no field send one pair with an
            // empty name and value.
            for (int i = 0; i < fields.Length; i += 2) form.Add(Kv(fields[i], fields[i + 1]));
            var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
            req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            return http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
        }

        private static KeyValuePair<string, string> Kv(string k, string v) => new KeyValuePair<string, string>(k, v);

        [Fact]
        public void DefaultShowsFlags_PathInfoChangesThem()
        {
            string page = Get("Default.aspx");
            Assert.Contains("<b id=\"userName\">Test Token</b>", page);
            Assert.Contains("id=\"textFlagUsesPIN\" name=\"textFlagUsesPIN\" value=\"1\"", page);
            Assert.Contains("<h1>Token portal</h1>", page);
            Assert.DoesNotContain("Translate(", page);

            // Path info after the page name sets defaults keys as name/value segments; the email
            // segment has a second '@', and the page is expected to show a dot in its place.
            page = Get("Default.aspx/name/Bob/uses_pin/false/email/bob@example@com/has_existing_tokens/false");
            Assert.Contains("<b id=\"userName\">Bob</b>", page);
            Assert.Contains("id=\"textFlagUsesPIN\" name=\"textFlagUsesPIN\" value=\"0\"", page);
            Assert.Contains("<span id=\"userEmail\">bob@example.com</span>", page);
            Assert.Contains("<span id=\"hasTokens\">False</span>", page);
        }

        [Theory]
        [InlineData("", "display-qrcode", "", "", "{\"Result\":true,\"Message\":\"Test_QRCodeBase64\"}")]
        [InlineData("/sms_available/true", "sms", "mobile", "0499 111", "{\"Result\":true,\"Message\":\"The token link was sent by SMS to 0499 111\"}")]
        [InlineData("/sms_available/true/mobile_editable/false/mobile/0488", "sms", "mobile", "0499", "{\"Result\":true,\"Message\":\"The token link was sent by SMS to 0488\"}")]
        [InlineData("", "email", "email", "bob@example.com", "{\"Result\":true,\"Message\":\"The token link was sent by e-mail to bob@example.com\"}")]
        [InlineData("", "feedback-yes", "", "", "{\"Result\":true,\"Message\":\"Thank you: your token is activated.\"}")]
        [InlineData("", "feedback-no", "textFeedback", "no", "{\"Result\":true,\"Message\":\"Feedback received.\"}")]
        [InlineData("", "manage-disable-S1", "", "", "{\"Result\":false,\"Message\":\"Unable to complete the action.\"}")]  // management is off in test mode
        [InlineData("/sms_available/false", "sms", "mobile", "0499", "{\"Result\":false,\"Message\":\"Unable to complete the action.\"}")]
        public void EachActionAnswersAsTheTestContextMakesIt(string pathInfo, string action, string field, string value, string json)
        {
            // Path info sets context flags before the action runs; in the third row
            // mobile_editable is false, so the reply names 0488 although 0499 was posted.
            Assert.Equal(json, Post("Default.aspx" + pathInfo, action, null, field, value));
        }

        [Fact]
        public void MailSendsBothMessages()
        {
            string mailDir = Path.Combine(site.Root, "stubs/run/site/mail");
            // Counting files before the post lets the test pick out only the messages this action
            // wrote.
            var before = Directory.GetFiles(mailDir).Length;
            // The reply is a one-letter status, 's' for success or 'f' for failure, followed by
            // its text.
            Assert.Equal("sSuccessfully sent.", Post("Default.aspx", "mail", null, "shipName", "Bob", "shipAddr", "1 Road", "shipPhone", "123", "shipEmployee", "E77", "emailAddr", "bob@example.com"));
            // Sorting names and skipping the old count assumes new files sort after existing ones;
            // the first new message goes to the user, the second to the help desk.
            var mails = Directory.GetFiles(mailDir).OrderBy(f => f).Skip(before).Select(File.ReadAllText).ToList();
            Assert.Equal(2, mails.Count);
            Assert.Contains("To: bob@example.com", mails[0]);
            Assert.Contains("To: helpdesk@example.com", mails[1]);
            Assert.Contains("Employee: E77", mails[1]);
            // With only the name given, the action refuses with an 'f' reply that names the
            // required fields.
            Assert.Equal("fPlease fill in the name, address, phone number and employee number.", Post("Default.aspx", "mail", null, "shipName", "Bob"));
        }

        [Fact]
        public void LogoutClearsTheCookies()
        {
            Get("Default.aspx");
            Assert.NotEmpty(cookies.GetCookies(http.BaseAddress).Cast<Cookie>());
            // The logout post carries neither the session id nor the AJAX header, yet it must
            // answer 200 and leave no cookie for the site.
            var resp = http.PostAsync("Default.aspx", new FormUrlEncodedContent(new[] { Kv("action", "logout") })).Result;
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Empty(cookies.GetCookies(http.BaseAddress).Cast<Cookie>());
        }

        [Fact]
        public void WrongSessionIdIsRefused()
        {
            // A posted session id that differs from the page's own gets the session-changed reply
            // instead of the action's result.
            Assert.Equal("{\"Result\":false,\"Message\":\"Your session has changed; please reload the page.\"}", Post("Default.aspx", "feedback-yes", "not-the-session"));
        }

        [Fact]
        public void UnknownActionSaysUnableToComplete()
        {
            Assert.Equal("{\"Result\":false,\"Message\":\"Unable to complete the action.\"}", Post("Default.aspx", "no-such-action"));
        }
    }
}
