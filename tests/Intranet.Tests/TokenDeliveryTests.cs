/*
 * Exercises TokenDelivery.SendSMS under temporary appSettings. It covers the checks on the SMS URL
 * template, the request made to a provider built from that template, and the length limit on a
 * plain SMS body. Each case sets its keys through Site.Settings and restores them when the using
 * block ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using GalteMex.SoftTokens.Intranet;
using Xunit;

namespace Intranet.Tests
{
    public class TokenDeliveryTests
    {
        /// <summary>
        /// xunit builds a new instance for each test, so every test starts with no HttpContext left
        /// over from another test.
        /// </summary>
        public TokenDeliveryTests() { HttpContext.Current = null; }

        /// <summary>
        /// Removes the e-mail route and the custom2 and custom3 keys so that only the URL template
        /// decides the send; a null argument removes its key.
        /// </summary>
        private static IDisposable Template(string template, string message = "Get it: {url}", string account = null, string password = null, string custom1 = null) =>
            Site.Settings("SMS via Email", null, "SMS Template", template, "SMS Template Message", message, "SMS Template Account", account,
                "SMS Template Password", password, "SMS Template Custom1", custom1, "SMS Template Custom2", null, "SMS Template Custom3", null);

        /// <summary>
        /// Each row either lacks a placeholder the template needs, lacks a setting the template
        /// refers to, or gives a setting whose placeholder is absent; the exception message must
        /// name that problem.
        /// </summary>
        [Theory]
        [InlineData("http://h/?m={message}", "Get it: {url}", null, null, "no '{number}' placeholder")]
        [InlineData("http://h/?n={number}", "Get it: {url}", null, null, "no '{message}' placeholder")]
        [InlineData("http://h/?n={number}&m={message}", null, null, null, "\"SMS Template Message\" is not defined")]
        [InlineData("http://h/?n={number}&m={message}", "no link", null, null, "no '{url}' placeholder")]
        [InlineData("http://h/?n={number}&m={message}", "Get it: {url}", "acct", null, "no '{account}' placeholder")]
        [InlineData("http://h/?n={number}&m={message}&a={account}", "Get it: {url}", null, null, "\"SMS Template Account\" is not defined")]
        [InlineData("http://h/?n={number}&m={message}&p={password}", "Get it: {url}", null, null, "\"SMS Template Password\" is not defined")]
        [InlineData("http://h/?n={number}&m={message}", "Get it: {url}", null, "pw", "no '{password}' placeholder")]
        public void SendSMS_TemplateChecks(string template, string message, string account, string password, string error)
        {
            using (Template(template, message, account, password))
                Assert.Contains(error, Assert.ThrowsAny<Exception>(() => TokenDelivery.SendSMS("0400 111", "https://x/1")).Message);
        }

        [Fact]
        public void SendSMS_Template_CallsTheProviderWithEncodedNumberAndMessage()
        {
            // Binding port 0 and then stopping the listener yields a free loopback port for the
            // HttpListener to take.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://localhost:" + port + "/");
            http.Start();
            try
            {
                // Captures the raw URL of the first request and answers OK, so SendSMS gets a
                // reply.
                var got = http.GetContextAsync().ContinueWith(t =>
                {
                    string url = t.Result.Request.RawUrl;
                    t.Result.Response.Close(System.Text.Encoding.ASCII.GetBytes("OK"), false);
                    return url;
                });
                using (Template("http://localhost:" + port + "/send?n={number}&m={message}&a={account}&c={custom1}", " Get it: {url} ", "acct", null, "x1"))
                    TokenDelivery.SendSMS("+61 400", "https://x/1?a=b");
                Assert.True(got.Wait(10000));
                Assert.Equal("/send?n=%2b61+400&m=Get+it%3a+https%3a%2f%2fx%2f1%3fa%3db&a=acct&c=x1", got.Result);
            }
            finally { http.Stop(); }
        }

        [Fact]
        public void SendSMS_PlainBodyOverTheLimit_IsRefused()
        {
            // With both template keys removed the plain body is used, and 150 letters plus the
            // [URL] marker go over the limit.
            using (Site.Settings("SMS via Email", null, "SMS Template", null, "SMS XML Template", null, "SMS body", new string('a', 150) + " [URL]"))
                Assert.Contains("too long", Assert.ThrowsAny<Exception>(() => TokenDelivery.SendSMS("0400", "https://x/1")).Message);
        }
    }
}
