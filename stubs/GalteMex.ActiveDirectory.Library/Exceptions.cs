// Stand-in for the exceptions of the GalteMex.ActiveDirectory.Library directory library that the site catches.
using System;

namespace GalteMex.ActiveDirectory.Library
{
    [Serializable]
    public class FailedToMakeLdapConnection : ApplicationException
    {
        public FailedToMakeLdapConnection(string server, Exception inner) : base("Failed to make an LDAP connection to " + server, inner) { }
    }

    [Serializable]
    public class ObjectNotFound : ApplicationException
    {
        public ObjectNotFound(string dn) : base("Object not found: " + dn) { }
    }

    [Serializable]
    public class DomainWithoutSCP : ApplicationException
    {
        public DomainWithoutSCP(string domain) : base("No GalteMex configuration found in the domain " + domain) { }
    }

    [Serializable]
    public class PermissionOnOtherWellKnownObjectException : UnauthorizedAccessException
    {
        public PermissionOnOtherWellKnownObjectException(string message) : base(message) { }
    }
}
