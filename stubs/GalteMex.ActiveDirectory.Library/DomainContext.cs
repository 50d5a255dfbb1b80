// Stand-in for the domain and configuration-set classes of the GalteMex.ActiveDirectory.Library directory
// library: the domain is the directory named by the "domain" setting (host:port); its GalteMex configuration
// entry (objectClass galtemexConfiguration) stands for the service connection point of the ADAM/LDS instance,
// which here is the same server.
using System;
using System.Configuration;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text;

namespace GalteMex.ActiveDirectory.Library
{
    public class DomainContext : IDisposable
    {
        readonly string _server;
        readonly LdapConnection _connection;

        public DomainContext()
        {
            _server = ConfigurationManager.AppSettings["domain"] ?? Environment.UserDomainName;
            _connection = new LdapConnection(_server);
        }

        /// <summary>The first dc= component of the naming context, upper-cased.</summary>
        public string NetbiosName
        {
            get
            {
                var dn = Find("(objectClass=dcObject)").Select(e => e.DistinguishedName).OrderBy(d => d.Length).First();
                return dn.Split(',')[0].Substring(3).ToUpperInvariant();
            }
        }

        public AdamInstance AdminInstance
        {
            get
            {
                var scp = Find("(objectClass=galtemexConfiguration)").FirstOrDefault();
                if (scp == null) throw new DomainWithoutSCP(_server);
                return new AdamInstance(_server, scp.DistinguishedName);
            }
        }

        SearchResultEntryCollection Find(string filter)
        {
            try
            {
                return ((SearchResponse)_connection.SendRequest(new SearchRequest("", filter, SearchScope.Subtree, "objectClass"))).Entries;
            }
            catch (LdapException e)
            {
                throw new FailedToMakeLdapConnection(_server, e);
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    public class AdamInstance
    {
        public AdamInstance(string hostAndPort, string configurationDN)
        {
            HostAndPort = hostAndPort;
            ConfigurationDN = configurationDN;
        }

        public string HostAndPort { get; private set; }
        public string ConfigurationDN { get; private set; }
    }

    /// <summary>The GalteMex configuration entry; public settings are its children under cn=Public Settings.</summary>
    public class GalteMexConfigurationSet
    {
        public GalteMexConfigurationSet(AdamInstance instance)
        {
            Connection = new LdapConnection(instance.HostAndPort);
            DistinguishedName = instance.ConfigurationDN;
        }

        public LdapConnection Connection { get; private set; }
        public string DistinguishedName { get; private set; }

        /// <summary>The UTF-8 bytes of the setting's galtemexSettingValue; null when it is not set.</summary>
        public byte[] GetPublicSetting(string name)
        {
            var r = (SearchResponse)Connection.SendRequest(new SearchRequest("cn=Public Settings," + DistinguishedName, "(cn=" + name + ")", SearchScope.OneLevel, "galtemexSettingValue"));
            var value = r.Entries.Count == 1 ? r.Entries[0].Attributes["galtemexSettingValue"] : null;
            return value == null || value.Count == 0 ? null : Encoding.UTF8.GetBytes(value[0].ToString());
        }
    }

    public static class DirectoryUtils
    {
        public static bool DoesExist(string dn, LdapConnection connection)
        {
            try
            {
                var r = (SearchResponse)connection.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, "objectClass"));
                return r.Entries.Count > 0;
            }
            catch (DirectoryOperationException e) when (e.Response != null && e.Response.ResultCode == ResultCode.NoSuchObject)
            {
                return false;
            }
        }
    }

    public static class LdapConnectionWithLogging
    {
        /// <summary>
        /// Checks the password of "user" or "DOMAIN\user" in the domain: the scoped name (DOMAIN\user) comes back
        /// for credentials the domain accepted, null when it refused them.
        /// </summary>
        public static bool ValidateDomainCredentials(string userName, string password, out string scopedAccountName)
        {
            var ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain);
            string account = userName.Substring(userName.IndexOf('\\') + 1);
            bool valid = ctx.ValidateCredentials(account, password);
            System.Diagnostics.Trace.TraceInformation("Domain credentials of {0}: {1}", userName, valid ? "accepted" : "refused");
            using (var dc = new DomainContext())
                scopedAccountName = valid ? dc.NetbiosName + "\\" + account : null;
            return valid;
        }
    }
}
