// Part of the GalteMex server stand-in: the authentication API as the site's ApiClient and Default call it.
// A session comes from getchallenge + newsession (the base64 HMAC-SHA1 of the challenge under the client
// key, the site's "API key"); list, verify and anonverifyotp need one. AutoRequest, Status and AutoInit
// answer with the plain words Default reads.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;

namespace GalteMexServer
{
    class Api
    {
        internal const string BasePath = "/galtemex/api/authentication/v4/RawHttpWithSSL/";

        readonly TokenStore store;
        readonly byte[] clientKey;
        readonly List<byte[]> challenges = new List<byte[]>();
        readonly HashSet<string> sessions = new HashSet<string>();
        readonly HashSet<string> autoInited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Api(TokenStore store, string clientKeyHex)
        {
            this.store = store;
            clientKey = TokenStore.Hex(clientKeyHex);
        }

        public string Call(string function, NameValueCollection form)
        {
            lock (this)
            {
                switch (function)
                {
                    case "getchallenge":
                        var challenge = new byte[32];
                        RandomNumberGenerator.Create().GetBytes(challenge);
                        challenges.Add(challenge);
                        if (challenges.Count > 100) challenges.RemoveAt(0);
                        return Reply("success", Convert.ToBase64String(challenge));
                    case "newsession":
                        var answered = challenges.FirstOrDefault(c => Convert.ToBase64String(new HMACSHA1(clientKey).ComputeHash(c)) == form["response"]);
                        if (answered == null) return Reply("error", "unknown");
                        challenges.Remove(answered);
                        string session = Guid.NewGuid().ToString("N");
                        sessions.Add(session);
                        return Reply("success", session);
                    case "AutoRequest":
                        return AutoRequest(form["username"], form["otp"]);
                    case "Status":
                        return "RUNNING";
                    case "AutoInit":
                        autoInited.Add(form["baseUname"] ?? "");
                        return "OK";
                }
                if (form["session"] == null || !sessions.Contains(form["session"]))
                    return Reply("unauthorized", "unknown session");
            }
            switch (function)
            {
                case "list":
                    var serials = store.TokensOf(store.UserDn(null, form["username"])).Select(t => t.Serial).ToArray();
                    return serials.Length == 0 ? Reply("failure", "no tokens found") : Reply("success", serials);
                case "verify":
                    List<Token> tokens;
                    if (form["usertype"] == "token")
                    {
                        var token = store.BySerial(form["username"]);
                        if (token == null) return Reply("failure", "token not found");
                        tokens = new List<Token> { token };
                    }
                    else
                    {
                        string dn = store.UserDn(form["username"]);
                        if (dn == null) return Reply("failure", "user not found");
                        tokens = store.TokensOf(dn);
                        if (tokens.Count == 0) return Reply("failure", "user has no tokens assigned");
                    }
                    var match = tokens.FirstOrDefault(t => TokenStore.Matches(t, form["password"]));
                    return match == null ? Reply("failure", "no OTP match") : Reply("success", "'token':'" + match.Serial + "'");
                case "anonverifyotp":
                    return store.TokensOf(store.UserDn(form["username"])).Any(t => TokenStore.Matches(t, form["otp"])) ? "Verified OK" : "Not verified";
                default:
                    return Reply("error", "unknown function " + function);
            }
        }

        /// <summary>MATCH: the OTP is one of the user's own tokens; MATCH2 serial: of one unassigned token.</summary>
        string AutoRequest(string userName, string otp)
        {
            if (!autoInited.Contains(userName ?? "")) return "NOTINITED";
            if (otp != null && otp.Contains('|')) otp = otp.Split('|')[0];
            if (store.TokensOf(store.UserDn(userName)).Any(t => TokenStore.Matches(t, otp))) return "MATCH";
            var found = store.Unassigned().Where(t => TokenStore.Matches(t, otp)).ToList();
            return found.Count == 1 ? "MATCH2 " + found[0].Serial : "NOMATCH";
        }

        /// <summary>Flat JSON as the site's ParseApiJson reads it (no escapes: the values are plain words, serials, base64).</summary>
        static string Reply(string result, string details)
        {
            return "{\"result\":\"" + result + "\",\"details\":\"" + details + "\"}";
        }

        static string Reply(string result, string[] details)
        {
            return "{\"result\":\"" + result + "\",\"details\":[" + string.Join(",", details.Select(d => "\"" + d + "\"")) + "]}";
        }
    }
}
