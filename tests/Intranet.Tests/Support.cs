using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using Xunit;

// The code reads static settings and state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intranet.Tests
{
    /// <summary>Reaches the site's internal members, sets appSettings for a test and gives the code an HttpContext.</summary>
    internal static class Site
    {
        public static readonly Assembly Web = typeof(GalteMex.SoftTokens.Website.Intranet.Global).Assembly;
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Mono keeps edits of appSettings (Settings) only once System.Web has set up its configuration, as a
        /// global resource look-up does: done first, whichever test runs first.</summary>
        static Site()
        {
            FakeHttpContext();
            try { HttpContext.GetGlobalResourceObject("text", "none"); } catch (Exception) { }
            HttpContext.Current = null;
        }

        public static object Call(Type t, string method, params object[] args)
        {
            try { return t.GetMethod(method, Any).Invoke(null, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public static object Get(Type t, string property) => t.GetProperty(property, Any).GetValue(null);

        public static void SetField(Type t, string field, object value) => t.GetField(field, Any).SetValue(null, value);

        /// <summary>Sets appSettings (null removes a key) until the returned object is disposed.</summary>
        public static IDisposable Settings(params string[] keysAndValues)
        {
            NameValueCollection s = ConfigurationManager.AppSettings;
            var readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            readOnly.SetValue(s, false);
            var old = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                old.Add(new KeyValuePair<string, string>(keysAndValues[i], s[keysAndValues[i]]));
                Put(s, keysAndValues[i], keysAndValues[i + 1]);
            }
            return new Undo(() => { foreach (var kv in old) Put(s, kv.Key, kv.Value); });
        }

        private static void Put(NameValueCollection s, string key, string value)
        {
            if (value == null) s.Remove(key); else s[key] = value;
        }

        public static void FakeHttpContext()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("Default.aspx", "http://localhost/Default.aspx", ""), new HttpResponse(new StringWriter()));
        }

        /// <summary>Until disposed, mail from the code under test goes to the SMTP stand-in of stubs/site/site.sh, as
        /// web.config's mailSettings send it: the tests' configuration has none (a config file would end Settings' edits).</summary>
        public static IDisposable SmtpToSink()
        {
            var f = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var inner = (System.Configuration.Internal.IInternalConfigSystem)f.GetValue(null);
            f.SetValue(null, new MailConfig(inner));
            return new Undo(() => f.SetValue(null, inner));
        }

        private sealed class MailConfig : System.Configuration.Internal.IInternalConfigSystem
        {
            private readonly System.Configuration.Internal.IInternalConfigSystem inner;
            private readonly System.Net.Configuration.SmtpSection smtp = new System.Net.Configuration.SmtpSection { From = "tokens@example.com" };
            public MailConfig(System.Configuration.Internal.IInternalConfigSystem inner) { this.inner = inner; smtp.Network.Host = "localhost"; smtp.Network.Port = 2525; }
            public object GetSection(string key) => key == "system.net/mailSettings/smtp" ? smtp : inner.GetSection(key);
            public void RefreshConfig(string sectionName) => inner.RefreshConfig(sectionName);
            public bool SupportsUserConfig => inner.SupportsUserConfig;
        }

        public static HttpApplicationState NewApplicationState() => (HttpApplicationState)Activator.CreateInstance(typeof(HttpApplicationState), true);

        private sealed class Undo : IDisposable
        {
            private readonly Action a;
            public Undo(Action a) { this.a = a; }
            public void Dispose() => a();
        }
    }
}
