// Stand-in for the extension methods of the GalteMex.ActiveDirectory.Library directory library that the site calls.
using System;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace GalteMex.ActiveDirectory.Library
{
    public static class MiscExtensionMethods
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool BytesEqual(this byte[] a, byte[] b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        /// <summary>The deepest inner exception; null for null.</summary>
        public static Exception Innermost(this Exception e)
        {
            while (e != null && e.InnerException != null) e = e.InnerException;
            return e;
        }

        /// <summary>The one value of the attribute; throws when it has none or several.</summary>
        public static string GetSingleStringAttribute(this SearchResultEntry entry, string name)
        {
            var values = entry.Attributes[name];
            if (values == null || values.Count != 1)
                throw new InvalidOperationException(string.Format("{0} has {1} value(s) of {2}", entry.DistinguishedName, values == null ? 0 : values.Count, name));
            return values[0].ToString();
        }
    }
}
