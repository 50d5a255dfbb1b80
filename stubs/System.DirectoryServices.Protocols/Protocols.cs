// Stand-in for System.DirectoryServices.Protocols (Mono's LdapConnection throws NotImplementedException and
// its SearchResponse cannot be constructed): the search members the site and the library stand-ins call,
// sent through Mono's System.DirectoryServices.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SDS = System.DirectoryServices;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    /// <summary>
    /// Only three codes are named, unlike the real enum; SendRequest still casts any other server
    /// code here by number.
    /// </summary>
    public enum ResultCode { Success = 0, NoSuchObject = 32, InsufficientAccessRights = 50 }

    public abstract class DirectoryRequest { }

    public abstract class DirectoryResponse
    {
        public ResultCode ResultCode { get; internal set; }
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList ?? new string[0];
        }

        public string DistinguishedName { get; set; }
        public string Filter { get; set; }
        public SearchScope Scope { get; set; }
        /// <summary>
        /// A string array, where the real property is a StringCollection.
        /// </summary>
        public string[] Attributes { get; private set; }
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse(IList<SearchResultEntry> entries) { Entries = new SearchResultEntryCollection(entries); }
        public SearchResultEntryCollection Entries { get; private set; }
    }

    public class SearchResultEntryCollection : ReadOnlyCollection<SearchResultEntry>
    {
        internal SearchResultEntryCollection(IList<SearchResultEntry> list) : base(list) { }
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(string dn, SearchResultAttributeCollection attributes) { DistinguishedName = dn; Attributes = attributes; }
        public string DistinguishedName { get; private set; }
        public SearchResultAttributeCollection Attributes { get; private set; }
    }

    public class SearchResultAttributeCollection
    {
        readonly Dictionary<string, DirectoryAttribute> _attrs = new Dictionary<string, DirectoryAttribute>(StringComparer.OrdinalIgnoreCase);
        internal void Add(DirectoryAttribute a) { _attrs[a.Name] = a; }
        public DirectoryAttribute this[string attributeName] { get { DirectoryAttribute a; _attrs.TryGetValue(attributeName, out a); return a; } }
    }

    public class DirectoryAttribute : ReadOnlyCollection<object>
    {
        internal DirectoryAttribute(string name, IList<object> values) : base(values) { Name = name; }
        public string Name { get; private set; }
    }

    public class DirectoryException : Exception
    {
        public DirectoryException(string message, Exception inner) : base(message, inner) { }
    }

    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(DirectoryResponse response, string message, Exception inner) : base(message, inner) { Response = response; }
        public DirectoryResponse Response { get; private set; }
    }

    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message, Exception inner) : base(message, inner) { ErrorCode = errorCode; }
        public int ErrorCode { get; private set; }
    }

    /// <summary>Talks to the server named "host:port", anonymously, as the application's identity.</summary>
    public class LdapConnection : IDisposable
    {
        readonly string _server;

        public LdapConnection(string server) { _server = server; }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            // Only searches: any other request type throws InvalidCastException here instead of
            // going to the server.
            var search = (SearchRequest)request;
            var entries = new List<SearchResultEntry>();
            try
            {
                using (var root = new SDS.DirectoryEntry("LDAP://" + _server + "/" + search.DistinguishedName))
                using (var searcher = new SDS.DirectorySearcher(root, search.Filter, search.Attributes, (SDS.SearchScope)(int)search.Scope))
                using (var results = searcher.FindAll())
                {
                    foreach (SDS.SearchResult r in results)
                    {
                        var attrs = new SearchResultAttributeCollection();
                        foreach (string name in r.Properties.PropertyNames)
                            attrs.Add(new DirectoryAttribute(name, r.Properties[name].Cast<object>().ToList()));
                        entries.Add(new SearchResultEntry(r.Path.Substring(r.Path.IndexOf('/', "LDAP://".Length) + 1), attrs));
                    }
                }
            }
            catch (Exception e)
            {
                // The real connection tells failure kinds apart; here any exception without a
                // Novell code (-1) counts as server unavailable, and other codes become a
                // DirectoryOperationException.
                int code = NovellResultCode(e);
                // Novell's CONNECT_ERROR (91) and SERVER_DOWN (81) are what Windows reports as "server unavailable" (81).
                if (code == 91 || code == 81 || code < 0)
                    throw new LdapException(81, "The LDAP server is unavailable.", e);
                throw new DirectoryOperationException(new SearchResponse(entries) { ResultCode = (ResultCode)code }, e.Message, e);
            }
            return new SearchResponse(entries);
        }

        /// <summary>The result code of the Novell.Directory.Ldap.LdapException under Mono's System.DirectoryServices, -1 if none.</summary>
        internal static int NovellResultCode(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is Novell.Directory.Ldap.LdapException ldap) return ldap.ResultCode;
            return -1;
        }

        /// <summary>
        /// Empty, unlike the real Dispose, which frees the connection; each SendRequest disposes
        /// its own objects.
        /// </summary>
        public void Dispose() { }
    }
}
