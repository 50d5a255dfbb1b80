// Part of the GalteMex server stand-in: the tokens (galtemexToken entries under the GalteMex configuration
// entry: galtemexSerial, galtemexSeed in hex, galtemexAssignedUser, galtemexDisabled), the users and the KEK,
// read from the directory through the library stand-ins; and the OTP rule of the desktop token.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography;
using GalteMex.ActiveDirectory.Library;
using GalteMex.SoftTokens.Hosted;

namespace GalteMexServer
{
    class Token
    {
        public string Serial;
        public byte[] Seed;
        public string AssignedUser;
        public bool Disabled;
    }

    class TokenStore
    {
        static readonly string[] TokenAttributes = { "galtemexSerial", "galtemexSeed", "galtemexAssignedUser", "galtemexDisabled" };

        public byte[] Kek(out string customerId)
        {
            using (var generator = new SoftTokenGenerator())
            {
                customerId = generator.KekCustomerId;
                return generator.KekBytes;
            }
        }

        /// <summary>The DN of the user with this account name, or with this GUID (entryUUID); null if none.</summary>
        public string UserDn(string accountName, string guid = null)
        {
            Guid g;
            string filter = guid != null ? (Guid.TryParse(guid, out g) ? "(entryUUID=" + g + ")" : null)
                : accountName == null ? null : "(sAMAccountName=" + Escape(accountName.Substring(accountName.IndexOf('\\') + 1)) + ")";
            if (filter == null) return null;
            var entries = Search(false, "(&(objectClass=inetOrgPerson)" + filter + ")", "cn");
            return entries.Count == 1 ? entries[0].DistinguishedName : null;
        }

        public List<Token> TokensOf(string userDn)
        {
            return userDn == null ? new List<Token>() : Tokens("(galtemexAssignedUser=" + Escape(userDn) + ")");
        }

        public Token BySerial(string serial)
        {
            return serial == null ? null : Tokens("(galtemexSerial=" + Escape(serial) + ")").FirstOrDefault();
        }

        public List<Token> Unassigned()
        {
            return Tokens("(!(galtemexAssignedUser=*))");
        }

        List<Token> Tokens(string filter)
        {
            return Search(true, "(&(objectClass=galtemexToken)" + filter + ")", TokenAttributes).Select(e => new Token
            {
                Serial = Value(e, "galtemexSerial"),
                Seed = Hex(Value(e, "galtemexSeed")),
                AssignedUser = Value(e, "galtemexAssignedUser"),
                Disabled = "TRUE".Equals(Value(e, "galtemexDisabled"), StringComparison.OrdinalIgnoreCase)
            }).Where(t => t.Seed != null).ToList();
        }

        /// <summary>Searches the GalteMex configuration partition, or the whole domain.</summary>
        static SearchResultEntryCollection Search(bool configuration, string filter, params string[] attributes)
        {
            using (var dc = new DomainContext())
            {
                var instance = dc.AdminInstance;
                using (var connection = new LdapConnection(instance.HostAndPort))
                    return ((SearchResponse)connection.SendRequest(new SearchRequest(configuration ? instance.ConfigurationDN : "", filter, SearchScope.Subtree, attributes))).Entries;
            }
        }

        static string Value(SearchResultEntry e, string name)
        {
            var a = e.Attributes[name];
            return a == null || a.Count == 0 ? null : a[0].ToString();
        }

        internal static byte[] Hex(string hex)
        {
            return hex == null ? null : Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>The desktop token's OTP: HMAC-SHA1 of the 30-second step count, truncated to 6 digits.</summary>
        public static string Otp(byte[] seed, long step)
        {
            byte[] counter = BitConverter.GetBytes(step);
            Array.Reverse(counter);
            return Truncate(new HMACSHA1(seed).ComputeHash(counter));
        }

        /// <summary>The response code to a mutual-authentication challenge.</summary>
        public static string Response(byte[] seed, byte[] challenge)
        {
            return Truncate(new HMACSHA1(seed).ComputeHash(challenge));
        }

        static string Truncate(byte[] hash)
        {
            int offset = hash[19] & 0xf;
            int value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            return (value % 1000000).ToString("D6");
        }

        /// <summary>True when the OTP is one of the token's for the server clock's step or two steps either side.</summary>
        public static bool Matches(Token token, string otp)
        {
            long step = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + Program.TimeOffsetSeconds) / 30;
            return !token.Disabled && otp != null && Enumerable.Range(-2, 5).Any(d => Otp(token.Seed, step + d) == otp);
        }
    }
}
