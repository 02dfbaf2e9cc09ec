/*
 * Wraps SharePoint list items in two shapes. ArcVersionListItemWithClientObject records the ids of
 * one file version, its list item and its file at construction, plus FieldValues filled in by
 * callers. ArcListItemWithClientObject reads id, parent list and file state from the item on each
 * access, while callers assign FieldValues and both URL strings.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using EvroZa.Network.Utils;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using GuidList = System.Collections.Generic.List<System.Guid>;

namespace EvroZa.Network.Model
{
    public class ArcVersionListItemWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.ListItem>, IArcVersionListItem
    {
        public ArcVersionListItemWithClientObject(Microsoft.SharePoint.Client.ListItem clientObject, Microsoft.SharePoint.Client.FileVersion version, IArcListItem listItem, Guid fileId) : base(clientObject)
        {
            // The ids are copied once here, so later changes to the version or to the IArcListItem
            // do not reach them.
            this.VersionId = version.ID;
            this.ListItemId = listItem.Id;
            this.FileId = fileId;
        }

        private Microsoft.SharePoint.Client.ListItem Item => ClientObject;

        public string FieldValues { get; set; }
        public int VersionId { get; set; }
        public int ListItemId { get; set; }
        public Guid FileId { get; set; }
    }


    public class ArcListItemWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.ListItem>, IArcListItemEx
    {
        public ArcListItemWithClientObject(Microsoft.SharePoint.Client.ListItem clientObject) : base(clientObject)
        {
        }

        #region property
        private Microsoft.SharePoint.Client.ListItem Item => ClientObject;
        public int Id => Item.Id;
        public Guid ParentListId => Item.ParentList.Id;
        public string Client_Title => Item.Client_Title;
        /// <summary>
        /// The checks run left to right and stop at the first false, so Count is read only once the
        /// collection is valid and its items are loaded.
        /// </summary>
        public bool HasAttachments { get { return Item.AttachmentFiles.IsClientObjectValid() && Item.AttachmentFiles.AreItemsAvailable && Item.AttachmentFiles.Count > 0; } }
        public bool HasFile { get { return (Item.FileSystemObjectType == FileSystemObjectType.File) && Item.File.IsClientObjectValid(); } }

        #endregion
        #region interface IArcListItem
        public string FieldValues { get; set; }
        public string RelativeUrl { get; set; }
        public string RelativeDirUrl { get; set; }

        /// <summary>
        /// The integer value of the enum, for example 0 for a file and 1 for a folder.
        /// </summary>
        public int FileSystemType => (int)Item.FileSystemObjectType;
        #endregion
        #region ToString
        public override string ToString()
        {
            return RelativeUrl;
        }
        
        #endregion
    }
}
