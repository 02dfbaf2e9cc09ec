/*
 * Converts catalog references to and from text, and picks the nearest web or list from a path of
 * them. Serialize_One writes one reference and Serialize joins several with '|'. Deserialize and
 * Deserialize_One reverse that, reading each part from its end so the root url may itself contain
 * ';'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvroZa.Model;

namespace EvroZa.Util
{
    /// <summary>
    /// A backed up object in the catalog: its type, catalog PID, the list it belongs to and, for the root web, the site url.
    /// Text form: {rootUrl};{type}:{pid};listId:{listId}; a path of them is joined by '|'.
    /// </summary>
    public class TypeAndPID
    {
        private const string ListPrefix = "listId:";

        public TypeAndPID(SPItemType type, Guid listId, long pid, string url)
        {
            Type = type;
            ListId = listId;
            Pid = pid;
            // A null url is stored as empty, so RootUrl is never null.
            RootUrl = url ?? string.Empty;
        }

        public SPItemType Type { get; private set; }
        public Guid ListId { get; private set; }
        public long Pid { get; private set; }
        public string RootUrl { get; private set; }

        public static string Serialize_One(TypeAndPID value)
        {
            // For example, root "r", type List, pid 42 and list id G give "r;list:42;listId:G".
            return string.Format("{0};{1}:{2};{3}{4}", value.RootUrl, value.Type.ToString().ToLowerInvariant(), value.Pid, ListPrefix, value.ListId);
        }

        public static TypeAndPID Deserialize_One(string value)
        {
            var parts = value.Split(';');
            int n = parts.Length;
            if (n < 3 || !parts[n - 1].StartsWith(ListPrefix))
            {
                throw new FormatException(string.Format("[{0}] is not a TypeAndPID.", value));
            }
            var typeAndPid = parts[n - 2].Split(':');
            if (typeAndPid.Length != 2)
            {
                throw new FormatException(string.Format("[{0}] is not a TypeAndPID.", value));
            }
            // The last part gives the list id, the one before it gives type and pid, and the rest
            // is joined back with ';' as the root url. Type names match in any case, and a bad
            // Guid or number throws from its Parse.
            return new TypeAndPID((SPItemType)Enum.Parse(typeof(SPItemType), typeAndPid[0], true),
                Guid.Parse(parts[n - 1].Substring(ListPrefix.Length)), long.Parse(typeAndPid[1]), string.Join(";", parts, 0, n - 2));
        }

        public static string Serialize(List<TypeAndPID> values)
        {
            return string.Join("|", values.Select(Serialize_One));
        }

        public static List<TypeAndPID> Deserialize(string value)
        {
            // Null or empty text gives an empty path.
            if (string.IsNullOrEmpty(value))
            {
                return new List<TypeAndPID>();
            }
            return value.Split('|').Select(Deserialize_One).ToList();
        }

        public static TypeAndPID GetParentWebInfo(List<TypeAndPID> parents, TypeAndPID current)
        {
            // Returns the current item if it is a web, else the last web in parents, or null when
            // there is none.
            return current.Type == SPItemType.Web ? current : parents.LastOrDefault(m => m.Type == SPItemType.Web);
        }

        public static TypeAndPID GetParentListInfo(List<TypeAndPID> parents, TypeAndPID current)
        {
            return current.Type == SPItemType.List ? current : parents.LastOrDefault(m => m.Type == SPItemType.List);
        }
    }
}
