// Stand-in for the XML SMS sender of the GalteMex.SoftTokens.Hosted library: fills the template's message and
// number nodes by XPath and posts the document to the configured server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace GalteMex.SoftTokens.Hosted.Sms
{
    public class Config
    {
        public string messageXPath_m;
        public string phoneNumberXPath_m;
        public string address_m;
        public string contentType_m;
        /// <summary>(prefix, namespace URI) pairs the XPaths use.</summary>
        public List<Tuple<string, string>> namespaces_m;
        /// <summary>(name, value) pairs sent as HTTP headers.</summary>
        public List<Tuple<string, string>> headers_m;
        /// <summary>Milliseconds.</summary>
        public int timeout_m = 100000;
        public string hostHeader_m;
        public bool keepAlive_m = true;
    }

    public class HostedSoftTokenSms
    {
        public enum LogLevel { Verbose, Normal, Error }

        public delegate void LogDelegate(LogLevel level, string component, string fun, string msg);

        readonly XDocument _template;
        readonly Config _config;
        readonly LogDelegate _log;

        public HostedSoftTokenSms(XDocument template, Config config, LogDelegate log)
        {
            _template = template;
            _config = config;
            _log = log;
        }

        /// <summary>Sends the message, its "{url}" replaced by the link, to the number.</summary>
        public void Send(string number, string url, string message)
        {
            var doc = new XDocument(_template);
            var ns = new XmlNamespaceManager(new NameTable());
            foreach (var n in _config.namespaces_m ?? new List<Tuple<string, string>>())
                ns.AddNamespace(n.Item1, n.Item2);
            if (!SetNode(doc, _config.messageXPath_m, ns, message.Replace("{url}", url)) ||
                !SetNode(doc, _config.phoneNumberXPath_m, ns, number))
                return;

            var request = (HttpWebRequest)WebRequest.Create(_config.address_m);
            request.Method = "POST";
            request.ContentType = _config.contentType_m;
            request.Timeout = _config.timeout_m;
            request.KeepAlive = _config.keepAlive_m;
            if (!string.IsNullOrEmpty(_config.hostHeader_m)) request.Host = _config.hostHeader_m;
            foreach (var h in _config.headers_m ?? new List<Tuple<string, string>>())
                request.Headers[h.Item1] = h.Item2;
            var body = Encoding.UTF8.GetBytes(doc.Declaration + doc.ToString(SaveOptions.DisableFormatting));
            _log(LogLevel.Verbose, "HostedSoftTokenSms", "Send", "posting to " + _config.address_m);
            try
            {
                using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    _log(LogLevel.Normal, "HostedSoftTokenSms", "Send", string.Format("sent to {0}: {1} {2}", number, (int)response.StatusCode, reader.ReadToEnd()));
            }
            catch (WebException e)
            {
                _log(LogLevel.Error, "HostedSoftTokenSms", "Send", e.Message);
            }
        }

        bool SetNode(XDocument doc, string xpath, XmlNamespaceManager ns, string value)
        {
            var node = ((IEnumerable)doc.XPathEvaluate(xpath, ns)).Cast<XObject>().FirstOrDefault();
            if (node is XElement) ((XElement)node).Value = value;
            else if (node is XAttribute) ((XAttribute)node).Value = value;
            else
            {
                _log(LogLevel.Error, "HostedSoftTokenSms", "Send", "no node matches " + xpath);
                return false;
            }
            return true;
        }
    }
}
