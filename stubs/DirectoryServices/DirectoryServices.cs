// Stand-in for System.DirectoryServices, which works on Windows only: holds the members that
// FixUserNames calls and hands each search on to an LDAP server through
// System.DirectoryServices.Protocols: the path LDAP://host:port/<base DN>, a simple bind with the
// given user and password, a subtree search with the filter as given, the first entry found.
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;

namespace System.DirectoryServices
{
    /// <summary>The bind options of a DirectoryEntry; the stand-in always binds simply.</summary>
    public enum AuthenticationTypes
    {
        None = 0,
    }

    public class DirectoryEntry : IDisposable
    {
        internal readonly string Host, BaseDN, User, Password;
        internal readonly int Port = 389;

        public DirectoryEntry(string path, string username, string password)
        {
            var uri = new Uri(path);
            Host = uri.Host;
            if (!uri.IsDefaultPort) Port = uri.Port;
            BaseDN = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            User = username;
            Password = password;
        }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            : this(path, username, password)
        {
        }

        public void Dispose() { }
    }

    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry mEntry;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            mEntry = searchRoot;
        }

        public string Filter { get; set; }

        /// <summary>The first entry the subtree search finds, or null.</summary>
        public SearchResult FindOne()
        {
            using (var connection = new LdapConnection(new LdapDirectoryIdentifier(mEntry.Host, mEntry.Port), new NetworkCredential(mEntry.User, mEntry.Password), AuthType.Basic))
            {
                connection.SessionOptions.ProtocolVersion = 3;
                connection.Bind();
                var response = (SearchResponse)connection.SendRequest(new SearchRequest(mEntry.BaseDN, Filter, SearchScope.Subtree, null));
                if (response.Entries.Count == 0) return null;
                var result = new SearchResult();
                foreach (DirectoryAttribute attribute in response.Entries[0].Attributes.Values)
                    result.Properties.Values[attribute.Name] = Array.ConvertAll(attribute.GetValues(typeof(string)), v => (object)v);
                return result;
            }
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        public ResultPropertyCollection Properties { get; } = new ResultPropertyCollection();
    }

    /// <summary>The attributes of an entry by name, whatever the case.</summary>
    public class ResultPropertyCollection
    {
        internal readonly Dictionary<string, object[]> Values = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string propertyName) => Values.ContainsKey(propertyName);

        public object[] this[string name] => Values[name];
    }
}
