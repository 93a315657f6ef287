// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono), written for ZALDETIX from the
// calls in ActiveDirectoryExtractorLibrary.cs: query-by-example search over LDAP (see Ldap.cs). Signatures
// follow the .NET Framework 4.8 assembly for the members used; nothing else is there.
// The example principal becomes an LDAP filter: object class from [DirectoryObjectClass], one term per
// ExtensionSet value ("*" is a wildcard, "\x" a literal x), and Enabled as bit 2 (ACCOUNTDISABLE) of
// userAccountControl. The search base is the context's container, else the server's naming context.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalContext : IDisposable
    {
        internal readonly string Server, Container, UserName, Password;

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            Server = name; Container = container; UserName = userName; Password = password;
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

        public virtual void Dispose() { }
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
            var c = q.Context;
            var oc = q.GetType().GetCustomAttributes(typeof(DirectoryObjectClassAttribute), true);
            var filter = new List<byte[]> { Ldap.Equal("objectClass", oc.Length > 0 ? ((DirectoryObjectClassAttribute)oc[0]).ObjectClass : "user") };
            foreach (var e in q.Extensions.Where(e => e.Value != null))
                filter.Add(Term(e.Key, e.Value.ToString()));
            if (q is AuthenticablePrincipal a && a.Enabled.HasValue)
            {
                var disabled = Ldap.Extensible("1.2.840.113556.1.4.803", "userAccountControl", "2");  // bitwise AND
                filter.Add(a.Enabled.Value ? Ldap.Not(disabled) : disabled);
            }

            var found = new List<Principal>();
            try
            {
                using (var ldap = new Ldap(c.Server, c.UserName, c.Password))
                {
                    var searchBase = c.Container;
                    if (string.IsNullOrEmpty(searchBase))
                    {
                        var root = ldap.Search("", 0, Ldap.Present("objectClass"), "defaultNamingContext", "namingContexts").Single();
                        searchBase = (root.Attributes.TryGetValue("defaultNamingContext", out var d) ? d : root.Attributes["namingContexts"])[0];
                    }
                    foreach (var r in ldap.Search(searchBase, 2, Ldap.And(filter)))
                    {
                        var p = (Principal)Activator.CreateInstance(q.GetType(), c);
                        p.Entry = new DirectoryEntry("LDAP://" + c.Server + "/" + r.Dn, c.UserName, c.Password);
                        // Mono: a "new" entry keeps the values given here instead of fetching them again
                        typeof(DirectoryEntry).GetProperty("Nflag", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(p.Entry, true);
                        foreach (var at in r.Attributes)
                            p.Entry.Properties[at.Key].AddRange(at.Value.ToArray());
                        found.Add(p);
                    }
                }
            }
            catch (Exception ex) when (!(ex is PrincipalException))
            {
                throw new PrincipalOperationException(ex.Message, ex);
            }
            return new PrincipalSearchResult<Principal>(found);
        }

        // "*" alone: present; with "*" inside: substrings; else equality. "\x" is a literal x.
        static byte[] Term(string attribute, string value)
        {
            var pieces = new List<string>();
            var b = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length) b.Append(value[++i]);
                else if (value[i] == '*') { pieces.Add(b.ToString()); b.Clear(); }
                else b.Append(value[i]);
            }
            pieces.Add(b.ToString());
            if (pieces.Count == 1) return Ldap.Equal(attribute, pieces[0]);
            return pieces.All(p => p.Length == 0) ? Ldap.Present(attribute) : Ldap.Substrings(attribute, pieces);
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
