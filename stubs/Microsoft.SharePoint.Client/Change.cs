// Stand-in for the SharePoint client object model (CSOM) and SharePoint Online: the change log, served from the site file (see SiteStore).
using System;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ChangeToken : ClientValueObject
    {
        public string StringValue { get; set; }
    }

    public class ChangeQuery : ClientValueObject
    {
        public ChangeQuery()
        {
        }

        /// <summary>
        /// In this stub both arguments are ignored and the query has no type flags, unlike CSOM,
        /// where this constructor sets every change-object-type and change-type flag to the given
        /// values.
        /// </summary>
        public ChangeQuery(bool allChangeObjectTypes, bool allChangeTypes)
        {
        }

        public ChangeToken ChangeTokenStart { get; set; }
    }

    public class Change : ClientObject
    {
        public ChangeType ChangeType => G<ChangeType>();
        public DateTime Time => G<DateTime>();
        public Guid SiteId { get { lock (SiteStore.Sync) return (Guid)J.Root["Id"]; } }
        public ChangeToken ChangeToken { get { lock (SiteStore.Sync) return new ChangeToken { StringValue = string.Format("1;3;{0};{1};{2}", J.Root["Id"], Time.Ticks, (int)J["Number"]) }; } }

        internal static Change Of(ClientContext context, JObject entry)
        {
            switch ((string)entry["Kind"])
            {
                case "Item": return Make<ChangeItem>(context, entry);
                case "List": return Make<ChangeList>(context, entry);
                case "View": return Make<ChangeView>(context, entry);
                default: return Make<ChangeWeb>(context, entry);
            }
        }
    }

    public class ChangeItem : Change
    {
        public int ItemId => G<int>();
        public Guid ListId => G<Guid>();
        public Guid WebId => G<Guid>();
    }

    public class ChangeList : Change
    {
        public Guid ListId => G<Guid>();
        public Guid WebId => G<Guid>();
    }

    public class ChangeWeb : Change
    {
        public Guid WebId => G<Guid>();
    }

    public class ChangeView : Change
    {
        public Guid ListId => G<Guid>();
        public Guid WebId => G<Guid>();
    }

    public class ChangeCollection : ClientObjectCollection<Change>
    {
        internal ChangeCollection()
        {
            Snapshot = true;
        }

    }
}
