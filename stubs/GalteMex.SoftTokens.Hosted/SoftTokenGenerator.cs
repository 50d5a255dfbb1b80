// Stand-in for the soft-token generator of the GalteMex.SoftTokens.Hosted library: reads the KEK (hex in
// galtemexKEK), its usn (galtemexKEKUsn) and the customer id (galtemexCustomerId) from the GalteMex
// configuration entry through the configuration set's connection; the licence stand-in always refuses.
using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;

namespace GalteMex.SoftTokens.Hosted
{
    public class SoftTokenGenerator : IDisposable
    {
        /// <summary>The well-known demonstration KEK.</summary>
        public static readonly byte[] DemoKEK = Encoding.ASCII.GetBytes("demo-key-encryption-key!");

        public readonly GalteMexConfigurationSet _configSet;

        public SoftTokenGenerator()
        {
            using (var dc = new DomainContext())
                _configSet = new GalteMexConfigurationSet(dc.AdminInstance);
        }

        public string GetSoftTokenContainerDN()
        {
            return "cn=Soft Tokens," + _configSet.DistinguishedName;
        }

        public long KekUsn
        {
            get { var v = Read("galtemexKEKUsn"); return v == null ? 0 : long.Parse(v); }
        }

        /// <summary>Null when no KEK is set.</summary>
        public byte[] KekBytes
        {
            get
            {
                var hex = Read("galtemexKEK");
                if (hex == null) return null;
                if (hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit)) throw new CryptographicException("The KEK in the configuration is not hexadecimal.");
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public string KekCustomerId
        {
            get { return Read("galtemexCustomerId"); }
        }

        /// <summary>The licence stand-in never changes.</summary>
        public long LicenseStatusUsn
        {
            get { return 1; }
        }

        public LicensingStatus LicenseStatus
        {
            get { return new LicensingStatus(); }
        }

        string Read(string attribute)
        {
            var r = (SearchResponse)_configSet.Connection.SendRequest(new SearchRequest(_configSet.DistinguishedName, "(objectClass=*)", SearchScope.Base, attribute));
            var values = r.Entries.Count == 1 ? r.Entries[0].Attributes[attribute] : null;
            return values == null || values.Count == 0 ? null : values[0].ToString();
        }

        public void Dispose()
        {
            _configSet.Connection.Dispose();
        }
    }
}
