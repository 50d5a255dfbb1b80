using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using GalteMex.SoftTokens.Intranet;
using GalteMex.SoftTokens.Website.Intranet;
using Xunit;

namespace Intranet.Tests
{
    /// <summary>The directory stand-in freshly loaded (stubs/ldap/slapd.sh start) and the site in production mode on :8080.</summary>
    public sealed class ProductionSite : RunningSite
    {
        /// <summary>
        /// The fixture fails unless the directory script's run returns 0.
        /// </summary>
        public ProductionSite() : base("production") { Assert.Equal(0, Run("start", "stubs/ldap/slapd.sh")); }

        public string MailDir => Path.Combine(Root, "stubs/run/site/mail");
    }

    /// <summary>
    /// xUnit builds one ProductionSite for all tests in this collection and shares it among them.
    /// </summary>
    [CollectionDefinition("directory")]
    public class DirectoryCollection : ICollectionFixture<ProductionSite> { }

    /// <summary>The directory as its administrator sees it.</summary>
    internal static class Dir
    {
        /// <summary>
        /// Hard and Soft sit under Config, so Hard is "cn=Hard
        /// Tokens,cn=GalteMex,dc=fabrikam,dc=example".
        /// </summary>
        public const string Config = "cn=GalteMex,dc=fabrikam,dc=example", Hard = "cn=Hard Tokens," + Config, Soft = "cn=Soft Tokens," + Config;
        public const string Alice = "cn=Alice Andrews,ou=Users,dc=fabrikam,dc=example";

        /// <summary>
        /// Each call opens a new entry with a simple bind as the admin account
        /// (AuthenticationTypes.None).
        /// </summary>
        public static DirectoryEntry Entry(string dn) => new DirectoryEntry("LDAP://127.0.0.1:389/" + dn, "cn=admin,dc=fabrikam,dc=example", "admin", AuthenticationTypes.None);

        /// <summary>Null when the attribute or the entry is missing.</summary>
        public static string Get(string dn, string attribute)
        {
            // Matching on the type name lets an XunitException pass through, while every other
            // failure yields null.
            try { return Entry(dn).Properties[attribute].Value?.ToString(); }
            catch (Exception e) when (e.GetType().Name != "XunitException") { return null; }
        }

        public static void Set(string dn, params string[] attributesAndValues)
        {
            var e = Entry(dn);
            // Arguments alternate name and value, so ("mail", "a@b", "sn", "X") sets two
            // attributes; nothing is written until CommitChanges.
            for (int i = 0; i < attributesAndValues.Length; i += 2) e.Properties[attributesAndValues[i]].Value = attributesAndValues[i + 1];
            e.CommitChanges();
        }

        /// <summary>The site's own settings (web.config) for code run in the test process, until disposed.</summary>
        public static IDisposable WebConfig(string root, params string[] overrides)
        {
            // Every add element becomes a key then a value, and the two email keys are paired with
            // null, which Settings treats as removal; overrides come last, so they win for a
            // repeated key.
            var kv = XDocument.Load(Path.Combine(root, "002_GalteMexSoftTokensWebsiteIntrane/src/web.config")).Descendants("appSettings").Elements("add")
                .SelectMany(a => new[] { (string)a.Attribute("key"), (string)a.Attribute("value") }).Concat(new[] { "Email subject", null, "Email body", null });
            return Site.Settings(kv.Concat(overrides).ToArray());
        }

        /// <summary>The 6-digit TOTP of a hex seed, 'steps' 30-second steps from now (RFC 6238 with SHA-1).</summary>
        public static string Otp(string seedHex, int steps = 0)
        {
            // Each pair of hex digits becomes one byte: "0a1b" gives { 0x0a, 0x1b }.
            var key = Enumerable.Range(0, seedHex.Length / 2).Select(i => Convert.ToByte(seedHex.Substring(i * 2, 2), 16)).ToArray();
            // The cast applies to TotalSeconds before the division, so 95 seconds after the epoch
            // gives step 3, and steps = -1 gives 2.
            var counter = BitConverter.GetBytes((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30 + steps);
            // The reversal turns BitConverter's little-endian bytes into the big-endian counter
            // the HMAC is taken over.
            Array.Reverse(counter);
            var h = new System.Security.Cryptography.HMACSHA1(key).ComputeHash(counter);
            // The low 4 bits of the last byte choose an offset from 0 to 15; four bytes from
            // there, with the top bit cleared, are taken mod 1000000 and padded, so 1234 becomes
            // "001234".
            int o = h[19] & 0xf;
            return (((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1000000).ToString("D6");
        }
    }

    /// <summary>A browser on the production site: cookies kept, redirects not followed.</summary>
    internal sealed class Browser
    {
        private readonly HttpClient http;

        public Browser(RunningSite site)
        {
            // Cookies keep the logon session across requests, and redirects are left to the tests
            // to see.
            http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(site.Url), Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>While the host starts its server again (nginx answers 502), the request is sent again.</summary>
        private HttpResponseMessage Send(Func<HttpRequestMessage> request)
        {
            // The factory builds a new message each time because HttpClient will not send one
            // message twice; there are at most 31 sends, one second apart, and the last answer is
            // returned even if it is a 502.
            for (int i = 0; ; i++)
            {
                var r = http.SendAsync(request()).Result;
                if (r.StatusCode != HttpStatusCode.BadGateway || i == 30) return r;
                Thread.Sleep(1000);
            }
        }

        public HttpResponseMessage Get(string path) => Send(() => new HttpRequestMessage(HttpMethod.Get, path));

        public string Page(string path = "Default.aspx") => Get(path).Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Arguments pair as name and value: ("a", "1", "b", "2") posts a=1&amp;b=2, and an odd
        /// last element is dropped.
        /// </summary>
        private static FormUrlEncodedContent Form(params string[] f) =>
            new FormUrlEncodedContent(Enumerable.Range(0, f.Length / 2).Select(i => new KeyValuePair<string, string>(f[2 * i], f[2 * i + 1])));

        public string Post(string path, params string[] fields) => Send(() => new HttpRequestMessage(HttpMethod.Post, path) { Content = Form(fields) }).Content.ReadAsStringAsync().Result;

        /// <summary>Logs on with a password as Logon.aspx's client does; the error shown, "" when it sends the user on.</summary>
        public string Logon(string user, string password)
        {
            // The first post names only the user, and the site must answer that a password is the
            // logon method.
            Assert.Equal("{\"Result\":true,\"Message\":\"password\"}", Post("Logon.aspx", "logonUser", user));
            string page = Post("Logon.aspx", "logonUser", user, "logonPass", password, "lwtype", "password");
            // An empty string also comes back when the page holds neither the redirect script nor
            // an errorDetail element.
            return page.Contains("location.href = 'Default.aspx'") ? "" : Regex.Match(page, "id=\"errorDetail\"[^>]*>([^<]*)<").Groups[1].Value;
        }

        /// <summary>Posts one of Default's actions as its client does.</summary>
        public string Act(string action, params string[] fields)
        {
            // The session ID is scraped from a fresh GET of Default.aspx, once, before any retry
            // of the post.
            string sid = Regex.Match(Page(), "var sessionID = '([^']*)'").Groups[1].Value;
            return Send(() =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, "Default.aspx") { Content = Form(new[] { "action", action, "sessionID", sid }.Concat(fields).ToArray()) };
                req.Headers.Add("X-Requested-With", "XMLHttpRequest");
                return req;
            }).Content.ReadAsStringAsync().Result;
        }
    }

    /// <summary>A local SMS gateway: records each request and answers as the gateway its path names expects.</summary>
    internal sealed class Gateway : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly List<string> Got = new List<string>();

        public Gateway()
        {
            // Binding port 0 gets a free port from the system, which is then released so that
            // HttpListener can register it.
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = "http://localhost:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, which ends the task.
                    try { c = listener.GetContext(); } catch (Exception) { return; }
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    var q = c.Request.QueryString;  // each parameter decoded on its own: a link must arrive whole in one
                    // Each entry reads "METHOD /path k=v ... body", with the body URL-decoded, and
                    // is added under a lock on Got.
                    lock (Got) Got.Add(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + string.Join(" ", q.AllKeys.Select(k => k + "=" + q[k])) + " " + HttpUtility.UrlDecode(body));
                    string path = c.Request.Url.AbsolutePath;
                    // The reply is chosen by path prefix: "/sli…" gives "complete: sent", "/fail…"
                    // gives "error: no", and an unknown path gives "OK".
                    string reply = path.StartsWith("/sli") ? "complete: sent" : path.StartsWith("/hosted") ? "ok: sent" : path.StartsWith("/v5") ? "sDone" : path.StartsWith("/fail") ? "error: no" : "OK";
                    c.Response.Close(Encoding.ASCII.GetBytes(reply), false);
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
