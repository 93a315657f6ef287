// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono), written for ZALDETIX from the
// calls in ActiveDirectoryExtractorLibrary.cs: query-by-example user search over LDAP through Mono's
// System.DirectoryServices. Signatures follow the .NET Framework 4.8 assembly for the members used.
// The example principal becomes an LDAP filter: object class from [DirectoryObjectClass], one term per
// ExtensionSet value ("*" is a wildcard, "\x" a literal x), and Enabled as bit 2 (ACCOUNTDISABLE) of
// userAccountControl. The search base is the context's container, else the server's naming context.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalContext : IDisposable
    {
        readonly string server, container, userName, password;

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            server = name; this.container = container; this.userName = userName; this.password = password;
        }

        internal DirectoryEntry Entry(string dn) =>
            new DirectoryEntry("LDAP://" + server + (string.IsNullOrEmpty(dn) ? "" : "/" + dn), userName, password);

        // The container, or else the naming context the server announces in its root DSE.
        internal string SearchBase()
        {
            if (!string.IsNullOrEmpty(container)) return container;
            using (var root = Entry(null))
            using (var s = new DirectorySearcher(root, "(objectClass=*)", new[] { "defaultNamingContext", "namingContexts" }, SearchScope.Base))
            {
                var r = s.FindOne();
                foreach (var name in new[] { "defaultNamingContext", "namingContexts" })
                    if (r != null && r.Properties.Contains(name)) return r.Properties[name][0].ToString();
            }
            throw new PrincipalOperationException("The server " + server + " announces no naming context.");
        }

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        internal readonly Dictionary<string, object> Extensions = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal PrincipalContext Context;
        internal DirectoryEntry Entry;

        protected Principal() { }

        protected object[] ExtensionGet(string attribute)
        {
            if (Entry != null)
                return Entry.Properties.Contains(attribute) ? Entry.Properties[attribute].Cast<object>().ToArray() : new object[0];
            return Extensions.TryGetValue(attribute, out var v) && v != null ? new[] { v } : new object[0];
        }

        protected void ExtensionSet(string attribute, object value) => Extensions[attribute] = value;

        public object GetUnderlyingObject() => Entry ?? throw new InvalidOperationException("The principal has not been persisted.");

        public virtual void Dispose() => Entry?.Dispose();
    }

    public class AuthenticablePrincipal : Principal
    {
        protected internal AuthenticablePrincipal(PrincipalContext context) => Context = context;

        // No Save() here, so the password has nowhere to go; the account name is a search term.
        protected internal AuthenticablePrincipal(PrincipalContext context, string samAccountName, string password, bool enabled)
            : this(context)
        {
            Extensions["sAMAccountName"] = samAccountName;
            Enabled = enabled;
        }

        public bool? Enabled { get; set; }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context) : base(context) { }

        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled)
            : base(context, samAccountName, password, enabled) { }
    }

    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher(Principal queryFilter) => QueryFilter = queryFilter;

        public Principal QueryFilter { get; set; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            var q = QueryFilter ?? throw new InvalidOperationException("QueryFilter is not set.");
            var oc = q.GetType().GetCustomAttributes(typeof(DirectoryObjectClassAttribute), true);
            var f = new StringBuilder("(&(objectClass=")
                .Append(oc.Length > 0 ? ((DirectoryObjectClassAttribute)oc[0]).ObjectClass : "user").Append(')');
            foreach (var e in q.Extensions.Where(e => e.Value != null))
                f.Append('(').Append(e.Key).Append('=').Append(Escape(e.Value.ToString())).Append(')');
            if (q is AuthenticablePrincipal a && a.Enabled.HasValue)
                f.Append(a.Enabled.Value ? "(!(userAccountControl:1.2.840.113556.1.4.803:=2))" : "(userAccountControl:1.2.840.113556.1.4.803:=2)");
            f.Append(')');

            var found = new List<Principal>();
            try
            {
                using (var root = q.Context.Entry(q.Context.SearchBase()))
                using (var s = new DirectorySearcher(root, f.ToString(), new[] { "objectClass" }, SearchScope.Subtree))
                using (var results = s.FindAll())
                    foreach (SearchResult r in results)
                    {
                        var p = (Principal)Activator.CreateInstance(q.GetType(), q.Context);
                        p.Entry = r.GetDirectoryEntry();
                        _ = p.Entry.Properties.Count;   // load now: Mono's entry shares the connection closed below
                        found.Add(p);
                    }
            }
            catch (Exception ex) when (!(ex is PrincipalException))
            {
                throw new PrincipalOperationException(ex.Message, ex);
            }
            return new PrincipalSearchResult<Principal>(found);
        }

        // "*" stays a wildcard, "\x" is a literal x; LDAP filter specials are escaped (RFC 4515).
        static string Escape(string value)
        {
            var b = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length) c = value[++i];
                else if (c == '*') { b.Append(c); continue; }
                if (c == '*' || c == '(' || c == ')' || c == '\\' || c == '\0') b.Append('\\').Append(((int)c).ToString("x2"));
                else b.Append(c);
            }
            return b.ToString();
        }

        public virtual void Dispose() { }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        readonly List<T> items;
        internal PrincipalSearchResult(List<T> items) => this.items = items;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    [Serializable]
    public abstract class PrincipalException : SystemException
    {
        internal PrincipalException(string message, Exception innerException) : base(message, innerException) { }
        protected PrincipalException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class PrincipalOperationException : PrincipalException
    {
        public PrincipalOperationException(string message) : base(message, null) { }
        public PrincipalOperationException(string message, Exception innerException) : base(message, innerException) { }
        protected PrincipalOperationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DirectoryObjectClassAttribute : Attribute
    {
        internal readonly string ObjectClass;
        public DirectoryObjectClassAttribute(string objectClass) => ObjectClass = objectClass;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DirectoryRdnPrefixAttribute : Attribute
    {
        public DirectoryRdnPrefixAttribute(string rdnPrefix) { }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class DirectoryPropertyAttribute : Attribute
    {
        public DirectoryPropertyAttribute(string schemaAttributeName) { }
    }
}
