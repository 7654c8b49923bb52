// Stand-in for Windows: Active Directory through System.DirectoryServices (DirectoryEntry,
// DirectoryEntries, PropertyCollection, PropertyValueCollection, DirectorySearcher, SearchResult,
// DirectoryServicesCOMException). The directory is "directory" in machine.json: an array of
// objects, each with its attributes ("distinguishedName", "objectGUID", "objectCategory",
// "keywords", "dNSHostName", ...; an array is a multi-valued attribute; "name" is the value of the
// first part of the distinguished name unless given). Paths: LDAP://<GUID=guid>, LDAP://server/dn,
// LDAP://dn. An object that is not there throws DirectoryServicesCOMException when it is used, as
// it does on Windows. Searches cover the subtree and take filters of (&...) and (attribute=value).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using WindowsStandIn;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message) : base(message, unchecked((int)0x80072030))
        {
        }
    }

    public enum SearchScope { Base, OneLevel, Subtree }

    public class DirectoryEntry : IDisposable
    {
        private readonly string path;
        private JsonObject entry;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        internal DirectoryEntry(JsonObject entry)
        {
            this.entry = entry;
            path = "LDAP://" + DirectoryData.Dn(entry);
        }

        internal JsonObject Entry => entry ??= DirectoryData.Bind(path) ?? throw new DirectoryServicesCOMException("There is no such object on the server. (" + path + ")");

        /// <summary>The first part of the distinguished name, e.g. "CN=DDC1".</summary>
        public string Name => DirectoryData.Dn(Entry).Split(',')[0];

        public PropertyCollection Properties => new PropertyCollection(Entry);

        public DirectoryEntries Children => new DirectoryEntries(this);

        public void RefreshCache()
        {
            entry = null;
            _ = Entry;
        }

        /// <summary>
        /// Close and Dispose do nothing in this stub, whereas System.DirectoryServices releases the
        /// entry's binding to the directory.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        /// <summary>The child by its name, e.g. "CN=Controllers".</summary>
        public DirectoryEntry Find(string name)
        {
            DirectoryEntry child = new DirectoryEntry("LDAP://" + name + "," + DirectoryData.Dn(parent.Entry));
            child.RefreshCache();
            return child;
        }
    }

    public class PropertyCollection
    {
        private readonly JsonObject entry;

        internal PropertyCollection(JsonObject entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(DirectoryData.Values(entry, propertyName));
    }

    public class PropertyValueCollection
    {
        private readonly List<object> values;

        internal PropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        /// <summary>Null without values, the value when there is one, else all as an array.</summary>
        public object Value => values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray();

        public int Count => values.Count;

        public object this[int index] => values[index];

        public bool Contains(object value) => values.Contains(value);
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        /// <summary>
        /// PageSize is stored but ignored: FindAll returns every match at once, whereas the real
        /// searcher uses it to request paged results.
        /// </summary>
        public int PageSize { get; set; }

        public string Filter { get; set; } = "(objectClass=*)";

        /// <summary>
        /// SearchScope is ignored too: FindAll always covers the root and its whole subtree,
        /// whereas the real searcher narrows Base and OneLevel searches.
        /// </summary>
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        /// <summary>The objects of the root's subtree that match the filter.</summary>
        public SearchResultCollection FindAll()
        {
            string root = DirectoryData.Dn(searchRoot.Entry);
            List<SearchResult> found = new List<SearchResult>();
            foreach (JsonObject entry in DirectoryData.Entries())
            {
                string dn = DirectoryData.Dn(entry);
                bool inScope = dn.EndsWith("," + root, StringComparison.OrdinalIgnoreCase) || string.Equals(dn, root, StringComparison.OrdinalIgnoreCase);
                int at = 0;
                if (inScope && DirectoryData.Matches(entry, Filter, ref at))
                {
                    found.Add(new SearchResult(entry));
                }
            }
            return new SearchResultCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IEnumerable<SearchResult>, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public IEnumerator<SearchResult> GetEnumerator() => results.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => results.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(JsonObject entry)
        {
            Properties = new ResultPropertyCollection(entry);
        }

        public ResultPropertyCollection Properties { get; }
    }

    public class ResultPropertyCollection
    {
        private readonly JsonObject entry;

        internal ResultPropertyCollection(JsonObject entry)
        {
            this.entry = entry;
        }

        public bool Contains(string propertyName) => DirectoryData.Values(entry, propertyName).Count > 0;

        public ResultPropertyValueCollection this[string name] => new ResultPropertyValueCollection(DirectoryData.Values(entry, name));
    }

    public class ResultPropertyValueCollection
    {
        private readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public object this[int index] => values[index];
    }

    /// <summary>The directory objects of the stand-in machine.</summary>
    internal static class DirectoryData
    {
        internal static IEnumerable<JsonObject> Entries() => Machine.Array("directory").OfType<JsonObject>();

        internal static string Dn(JsonObject entry) => entry["distinguishedName"]?.ToString() ?? "";

        /// <summary>The object a path names: by GUID (braces and dashes aside) or by DN.</summary>
        internal static JsonObject Bind(string path)
        {
            string name = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
            if (name.StartsWith("<GUID=", StringComparison.OrdinalIgnoreCase))
            {
                string guid = Plain(name.Substring(6).TrimEnd('>'));
                return Entries().FirstOrDefault(e => Plain(e["objectGUID"]?.ToString()) == guid);
            }
            int slash = name.IndexOf('/');
            string dn = slash < 0 ? name : name.Substring(slash + 1);
            return Entries().FirstOrDefault(e => string.Equals(Dn(e), dn, StringComparison.OrdinalIgnoreCase));
        }

        private static string Plain(string guid) => (guid ?? "").Replace("{", "").Replace("}", "").Replace("-", "").ToLowerInvariant();

        /// <summary>An attribute's values (its name in any case).</summary>
        internal static List<object> Values(JsonObject entry, string name)
        {
            JsonNode node = entry.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            if (node == null && string.Equals(name, "name", StringComparison.OrdinalIgnoreCase))
            {
                string first = Dn(entry).Split(',')[0];
                return new List<object> { first.Substring(first.IndexOf('=') + 1) };
            }
            if (node is JsonArray array)
            {
                return array.Select(v => (object)v?.ToString()).ToList();
            }
            // Every value comes back as a string, array elements included, whereas the real
            // collections return typed values such as a byte[] for objectGUID.
            return node == null ? new List<object>() : new List<object> { node.ToString() };
        }

        /// <summary>Evaluates the filter part that starts at "(" at index at; at ends after its ")".</summary>
        internal static bool Matches(JsonObject entry, string filter, ref int at)
        {
            at++;
            bool result = true;
            if (filter[at] == '&')
            {
                at++;
                while (filter[at] == '(')
                {
                    result &= Matches(entry, filter, ref at);
                }
            }
            else
            {
                // Only (&...) and (attribute=value) are understood, with * as a bare presence
                // test; the real searcher also takes |, !, >=, <=, ~= and substring patterns such
                // as (cn=DDC*).
                int end = filter.IndexOf(')', at);
                string[] test = filter.Substring(at, end - at).Split(new[] { '=' }, 2);
                at = end;
                result = Values(entry, test[0]).Any(v => test[1] == "*" || string.Equals(v as string, test[1], StringComparison.OrdinalIgnoreCase));
            }
            at++;
            return result;
        }
    }
}
