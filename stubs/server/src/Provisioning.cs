// Part of the GalteMex server stand-in: the hosted provisioning service (/5a/Default.aspx) and the theme
// provider. type=device: new (the desktop's RSA public key as GetCode lays it out; reply 's' + code), query
// ('s' + the seed wrapped with that key, OAEP), cert, done (the JSON PollToken reads). type=intranet
// action=send: what the site's RequestContext.SendDataEncrypted posts for a code (the seed 3DES-encrypted
// with the KEK). type=mutual: apprequest, appcheck, appfinalise as the desktop's MutualAuthThread calls
// them (appcheck answers the app's challenge signed with the key of the server certificate the token holds,
// and the server's challenge), and serverconfirm, where the server side enters the response code the app shows.
// Binary values travel as the desktop's Util.URLencode writes them: Base64, '-' for '+', '_' for '/', no '='.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Mono.Security.Cryptography;

namespace GalteMexServer
{
    class Provisioning
    {
        class Request
        {
            public RSAParameters Key;
            public byte[] Seed, Cert;
            public string UserName, TokenSerial, CustomerId, PasswordProtected;
            public int MinPasswordLength, MaxPasswordLength;
            public bool NumericPassword;
        }

        class Mutual
        {
            public byte[] AppChallenge, ServerChallenge;
            public bool Confirmed;
        }

        readonly TokenStore store;
        readonly Dictionary<string, Request> requests = new Dictionary<string, Request>();
        readonly Dictionary<string, Mutual> mutuals = new Dictionary<string, Mutual>();
        readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public Provisioning(TokenStore store)
        {
            this.store = store;
        }

        public string Call(NameValueCollection form)
        {
            lock (this)
            {
                string type = form["type"], action = form["action"];
                if (type == "device" && action == "new")
                    return New(Decode(form["data"]));
                if (type == "mutual")
                    return MutualCall(action, form["tokenID"], form);
                Request request;
                if (!requests.TryGetValue(form["id"] ?? "", out request))
                    return "fUnknown code";
                if (type == "intranet" && action == "send")
                    return Send(request, form);
                if (type != "device")
                    return "fUnknown request";
                if (request.Seed == null)
                    return "fNot yet sent";
                switch (action)
                {
                    case "query":
                        using (var rsa = new RSACryptoServiceProvider())
                        {
                            rsa.ImportParameters(request.Key);
                            return "s" + Encode(rsa.Encrypt(request.Seed, true));
                        }
                    case "cert":
                        return request.Cert == null ? "fNo certificate" : "s" + Encode(request.Cert);
                    case "done":
                        return Done(request);
                }
                return "fUnknown action";
            }
        }

        string New(byte[] data)
        {
            int modulusLength = BitConverter.ToInt32(data, 0), exponentLength = BitConverter.ToInt32(data, 4);
            var request = new Request { Key = new RSAParameters {
                Modulus = data.Skip(8).Take(modulusLength).ToArray(),
                Exponent = data.Skip(8 + modulusLength).Take(exponentLength).ToArray() } };
            string code;
            do
            {
                var bytes = new byte[4];
                random.GetBytes(bytes);
                code = (BitConverter.ToUInt32(bytes, 0) % 100000000).ToString("D8");
            } while (requests.ContainsKey(code));
            requests[code] = request;
            return "s" + code;
        }

        string Send(Request request, NameValueCollection form)
        {
            string customerId;
            byte[] kek = store.Kek(out customerId);
            using (var des = new TripleDESCryptoServiceProvider { Key = kek, IV = new byte[8], Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                byte[] data = Decode(form["data"]);
                request.Seed = des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
            }
            request.Cert = string.IsNullOrEmpty(form["cert"]) ? null : Decode(form["cert"]);
            request.UserName = form["userName"];
            request.TokenSerial = form["tokenSerial"];
            request.CustomerId = form["customerId"];
            request.PasswordProtected = form["passwordProtected"];
            int.TryParse(form["minPasswordLength"], out request.MinPasswordLength);
            int.TryParse(form["maxPasswordLength"], out request.MaxPasswordLength);
            request.NumericPassword = form["numericPassword"] == "true";
            return "s";
        }

        /// <summary>The password settings go as a JSON string inside the JSON, last, which is what PollToken unwraps.</summary>
        static string Done(Request request)
        {
            var json = new JavaScriptSerializer();
            string passwordSettings = json.Serialize(new Dictionary<string, object> {
                { "requirePassword", request.PasswordProtected == "required" },
                { "disablePassword", request.PasswordProtected == "disabled" },
                { "numericPassword", request.NumericPassword },
                { "minPasswordLength", request.MinPasswordLength },
                { "maxPasswordLength", request.MaxPasswordLength } });
            return json.Serialize(new Dictionary<string, object> {
                { "customerId", request.CustomerId },
                { "tokenSerial", request.TokenSerial },
                { "userName", request.UserName },
                { "themeVersion", ThemeVersion },
                { "passwordSettings", passwordSettings } });
        }

        string MutualCall(string action, string tokenId, NameValueCollection form)
        {
            var token = store.BySerial(tokenId);
            if (token == null) return "fUnknown token";
            Mutual mutual;
            mutuals.TryGetValue(tokenId, out mutual);
            switch (action)
            {
                case "apprequest":
                    mutual = new Mutual { AppChallenge = Decode(form["challenge"]), ServerChallenge = new byte[32] };
                    random.GetBytes(mutual.ServerChallenge);
                    mutuals[tokenId] = mutual;
                    return "s";
                case "appcheck":
                    return mutual == null ? "fNo request" : "s" + Encode(Sign(mutual.AppChallenge)) + " " + Encode(mutual.ServerChallenge);
                case "serverconfirm":
                    if (mutual == null || form["response"] != TokenStore.Response(token.Seed, mutual.ServerChallenge)) return "fWrong response";
                    mutual.Confirmed = true;
                    return "s";
                case "appfinalise":
                    if (mutual == null || !mutual.Confirmed) return "fNot confirmed";
                    mutuals.Remove(tokenId);
                    return "s";
            }
            return "fUnknown action";
        }

        /// <summary>The SHA-1 of the challenge signed (PKCS #1) with the server certificate's key, the PEM file
        /// App.config's "certificate key" names (relative to this program's folder).</summary>
        static byte[] Sign(byte[] challenge)
        {
            string pem = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["certificate key"]));
            var info = new PKCS8.PrivateKeyInfo(Convert.FromBase64String(Regex.Replace(pem, "-----[^-]+-----|\\s", "")));
            using (RSA rsa = PKCS8.PrivateKeyInfo.DecodeRSA(info.PrivateKey))
            using (SHA1 sha1 = SHA1.Create())
                return rsa.SignHash(sha1.ComputeHash(challenge), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }

        const string ThemeVersion = "1";

        /// <summary>A zip of config.json (the Token fields the theme sets) and a blank logo.png.</summary>
        public byte[] Theme(string tokenSerial)
        {
            string userName;
            lock (this)
                userName = requests.Values.Where(r => r.TokenSerial == tokenSerial).Select(r => r.UserName).LastOrDefault();
            string config = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "organisation", "Fabrikam" },
                { "tokenSerial", tokenSerial },
                { "userName", userName },
                { "themeVersion", ThemeVersion },
                { "gradient", new[] { "#2E7D32", "#1B5E20" } },
                { "timeServers", new[] { "https://mobile.galtemex.example/4/time" } } });
            using (var zipped = new MemoryStream())
            {
                using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("config.json").Open(), new UTF8Encoding(false)))
                        writer.Write(config);
                    using (var logo = new Bitmap(120, 40))
                    using (var entry = zip.CreateEntry("logo.png").Open())
                    using (var png = new MemoryStream())
                    {
                        using (var g = Graphics.FromImage(logo)) g.Clear(Color.White);
                        logo.Save(png, ImageFormat.Png);
                        png.WriteTo(entry);
                    }
                }
                return zipped.ToArray();
            }
        }

        internal static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] Decode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
