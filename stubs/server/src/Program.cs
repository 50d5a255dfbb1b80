// Stand-in for the GalteMex server (not part of this source): one HttpListener program behind nginx that
// serves the authentication API (/galtemex/api/authentication/v4/RawHttpWithSSL/), the hosted provisioning
// service (/5a/Default.aspx), the theme provider (/5a.tp/ThemeProvider.aspx), the time service (/4/time)
// and the SMS gateways the site's settings point at (/sms/...). Tokens and the KEK come from the directory.
// Usage: mono GalteMexServer.exe [--port 8081] [--time-offset SECONDS] [--sms-log FILE]
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace GalteMexServer
{
    static class Program
    {
        internal static long TimeOffsetSeconds;
        internal static string SmsLog = "sms.log";

        static void Main(string[] args)
        {
            int port = int.Parse(ConfigurationManager.AppSettings["port"] ?? "8081");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--time-offset") TimeOffsetSeconds = long.Parse(args[i + 1]);
                else if (args[i] == "--sms-log") SmsLog = args[i + 1];
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("GalteMex server stand-in on port {0}, time offset {1} s", port, TimeOffsetSeconds);
            var store = new TokenStore();
            var api = new Api(store, ConfigurationManager.AppSettings["API key"]);
            var provisioning = new Provisioning(store);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context, api, provisioning));
            }
        }

        static void Handle(HttpListenerContext context, Api api, Provisioning provisioning)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            string raw = "";
            if (request.HasEntityBody)
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    raw = reader.ReadToEnd();
            NameValueCollection query = Form(request.Url.Query.TrimStart('?'), false);
            if (request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded"))
                query.Add(Form(raw, true));
            byte[] body;
            string contentType = "text/plain";
            try
            {
                if (path.StartsWith(Api.BasePath, StringComparison.OrdinalIgnoreCase))
                    body = Encoding.ASCII.GetBytes(api.Call(path.Substring(Api.BasePath.Length), query));
                else if (path.Equals("/5a/Default.aspx", StringComparison.OrdinalIgnoreCase))
                    body = Encoding.ASCII.GetBytes(provisioning.Call(query));
                else if (path.Equals("/5a.tp/ThemeProvider.aspx", StringComparison.OrdinalIgnoreCase))
                {
                    body = provisioning.Theme(query["tokenSerial"]);
                    contentType = "application/zip";
                }
                else if (path == "/4/time")
                    body = Encoding.ASCII.GetBytes(((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + TimeOffsetSeconds * 1000).ToString());
                else if (path.StartsWith("/sms/"))
                    body = Encoding.UTF8.GetBytes(RecordSms(request, query, raw));
                else
                {
                    context.Response.StatusCode = 404;
                    body = Encoding.ASCII.GetBytes("not found");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} failed: {1}", request.Url, e);
                context.Response.StatusCode = 500;
                body = Encoding.ASCII.GetBytes(e.Message);
            }
            Console.WriteLine("{0} {1} {2}", request.HttpMethod, request.Url.PathAndQuery, context.Response.StatusCode);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>A form post (WebClient.UploadValues) sends spaces as '+'; a plain query keeps a '+' as it is.</summary>
        static NameValueCollection Form(string text, bool plusIsSpace)
        {
            var form = new NameValueCollection();
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                form.Add(Uri.UnescapeDataString(key.Replace("+", plusIsSpace ? " " : "%2B")), Uri.UnescapeDataString(value.Replace("+", plusIsSpace ? " " : "%2B")));
            }
            return form;
        }

        /// <summary>Appends each message to the SMS log; replies as the gateway the path names expects.</summary>
        static string RecordSms(HttpListenerRequest request, NameValueCollection form, string raw)
        {
            var line = new StringBuilder(DateTime.UtcNow.ToString("o")).Append(' ').Append(request.Url.AbsolutePath);
            foreach (string key in form.Keys)
                line.Append(' ').Append(key).Append('=').Append(form[key]);
            if (form.Count == 0 && raw.Length > 0)
                line.Append(' ').Append(raw.Replace('\n', ' '));
            lock (SmsLog)
                File.AppendAllText(SmsLog, line.Append('\n').ToString());
            return request.Url.AbsolutePath.StartsWith("/sms/sli") ? "complete: recorded" : "ok: recorded";
        }
    }
}
