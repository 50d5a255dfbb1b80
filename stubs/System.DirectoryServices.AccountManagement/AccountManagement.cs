// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono): the members the site calls,
// done over Mono's System.DirectoryServices against the directory named by the "domain" setting (host:port).
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// The stub's enum has only Domain, while the library's also has Machine and
    /// ApplicationDirectory.
    /// </summary>
    public enum ContextType { Domain = 1 }

    public enum IdentityType { SamAccountName = 0 }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PrincipalContext : IDisposable
    {
        internal string Server { get; private set; }

        /// <summary>The machine's domain: the "domain" setting (the directory's host:port), else the user's domain.</summary>
        public PrincipalContext(ContextType contextType)
            : this(contextType, ConfigurationManager.AppSettings["domain"] ?? Environment.UserDomainName) { }

        /// <summary>A name with a dot or colon is a server; a bare name must be the NetBIOS name of the configured domain.</summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            Server = name;
            if (name.IndexOfAny(new[] { '.', ':' }) < 0)
            {
                Server = ConfigurationManager.AppSettings["domain"] ?? Environment.UserDomainName;
                if (!string.Equals(NetbiosName(), name, StringComparison.OrdinalIgnoreCase))
                    throw new PrincipalServerDownException("The server could not be contacted.", null);
            }
        }

        public bool ValidateCredentials(string userName, string password)
        {
            // An empty password would bind anonymously and look valid.
            if (string.IsNullOrEmpty(password)) return false;
            var user = UserPrincipal.FindByIdentity(this, IdentityType.SamAccountName, userName);
            if (user == null) return false;
            // A bind as the user through Mono's LDAP client itself, which binds back anonymously before it disconnects:
            // disconnecting a user's bind sends an unbind, and the server's closing of the socket races the client's
            // own shutdown (a NullReferenceException, or Mono aborting the whole process).
            var conn = new Novell.Directory.Ldap.LdapConnection();
            try
            {
                var hostPort = Server.Split(':');
                conn.Connect(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 389);
                conn.Bind(user.DistinguishedName, password);
                return true;
            }
            catch (Novell.Directory.Ldap.LdapException e) when (e.ResultCode == 49)
            {
                return false;
            }
            finally
            {
                if (conn.Connected)
                {
                    conn.Bind(null, null);
                    conn.Disconnect();
                }
            }
        }

        /// <summary>The first dc= component of the directory's naming context, upper-cased.</summary>
        internal string NetbiosName()
        {
            var dn = Find("(objectClass=dcObject)", "dc").Select(r => Dn(r)).OrderBy(d => d.Length).FirstOrDefault();
            return dn == null ? null : dn.Split(',')[0].Substring(3).ToUpperInvariant();
        }

        internal List<SearchResult> Find(string filter, params string[] attributes)
        {
            try
            {
                using (var root = new DirectoryEntry("LDAP://" + Server))
                using (var searcher = new DirectorySearcher(root, filter, attributes, SearchScope.Subtree))
                using (var results = searcher.FindAll())
                    return results.Cast<SearchResult>().ToList();
            }
            catch (Exception e) when (ResultCode(e) == 91)
            {
                // Novell's CONNECT_ERROR
                throw new PrincipalServerDownException("The server could not be contacted.", e);
            }
        }

        internal static string Dn(SearchResult r)
        {
            return r.Path.Substring(r.Path.IndexOf('/', "LDAP://".Length) + 1);
        }

        internal static string Escape(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value)
                sb.Append(c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0' ? "\\" + ((int)c).ToString("x2") : c.ToString());
            return sb.ToString();
        }

        static int ResultCode(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is Novell.Directory.Ldap.LdapException ldap) return ldap.ResultCode;
            return -1;
        }

        /// <summary>
        /// Disposing does nothing in this stub, whereas the library's context releases the
        /// directory connections it holds.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        internal static readonly string[] Attributes = { "cn", "displayName", "sAMAccountName", "entryUUID" };

        internal PrincipalContext Context;
        internal string DistinguishedName;

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public Guid? Guid { get; private set; }

        internal void Load(PrincipalContext ctx, SearchResult r)
        {
            Context = ctx;
            DistinguishedName = PrincipalContext.Dn(r);
            Name = Value(r, "cn");
            DisplayName = Value(r, "displayName");
            // Guid is read from the directory's entryUUID here, where the library takes it from
            // objectGuid.
            var uuid = Value(r, "entryUUID");
            Guid = uuid == null ? (Guid?)null : new Guid(uuid);
        }

        static string Value(SearchResult r, string name)
        {
            var values = r.Properties[name];
            return values == null || values.Count == 0 ? null : values[0].ToString();
        }

        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            // The identityType argument is ignored and the value is always matched as
            // sAMAccountName, unlike the library, which searches by the IdentityType given.
            var r = context.Find("(&(objectClass=person)(sAMAccountName=" + PrincipalContext.Escape(identityValue) + "))", Attributes).FirstOrDefault();
            if (r == null) return null;
            var user = new UserPrincipal();
            user.Load(context, r);
            return user;
        }

        /// <summary>The groups holding the user, directly or through other groups.</summary>
        public IEnumerable<Principal> GetAuthorizationGroups()
        {
            var groups = new Dictionary<string, Principal>(StringComparer.OrdinalIgnoreCase);
            var members = new Queue<string>(new[] { DistinguishedName });
            while (members.Count > 0)
            {
                foreach (var r in Context.Find("(&(objectClass=groupOfNames)(member=" + PrincipalContext.Escape(members.Dequeue()) + "))", Attributes))
                {
                    var g = new GroupPrincipal();
                    g.Load(Context, r);
                    if (groups.ContainsKey(g.DistinguishedName)) continue;
                    groups.Add(g.DistinguishedName, g);
                    members.Enqueue(g.DistinguishedName);
                }
            }
            return groups.Values.ToList();
        }

        /// <summary>Direct membership of the group.</summary>
        public bool IsMemberOf(GroupPrincipal group)
        {
            return Context.Find("(&(objectClass=groupOfNames)(cn=" + PrincipalContext.Escape(group.Name) + ")(member=" + PrincipalContext.Escape(DistinguishedName) + "))", "cn")
                .Any(r => string.Equals(PrincipalContext.Dn(r), group.DistinguishedName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class GroupPrincipal : Principal
    {
        /// <summary>Finds the group by its sAMAccountName or its name (cn).</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            // Only sAMAccountName and cn are tried here, while the library's FindByIdentity
            // without a type also matches other identities such as a distinguished name, SID or
            // GUID.
            var v = PrincipalContext.Escape(identityValue);
            var r = context.Find("(&(objectClass=groupOfNames)(|(sAMAccountName=" + v + ")(cn=" + v + ")))", Attributes).FirstOrDefault();
            if (r == null) return null;
            var group = new GroupPrincipal();
            group.Load(context, r);
            return group;
        }
    }
}
