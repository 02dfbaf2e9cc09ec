/*
 * Entity classes for the catalog tables of list items, their field values and their attachments.
 * ArcListItem holds an item's own properties under a catalog PID. ArcListItemData and
 * ArcAttachment point back to an item through the list PID and item id pair indexed as
 * IX_ListItem.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcListItem")]
    public class ArcListItem
    {
        [Key]
        public long PID { get; set; }
        [Index]
        public int Id { get; set; }
        public Guid ParentListId { get; set; }
        [Index]
        public long ParentListPId { get; set; }
        [Index]
        public int FolderPId { get; set; }
        public Guid FolderId { get; set; }
        public Guid FileId { get; set; }
        public int FileSystemObjectType { get; set; }
        public string DisplayName { get; set; }
        [Index]
        public string FileUrl { get; set; }
        public string FileDirUrl { get; set; }
        // the last segment of FileUrl unless set
        public string FileName
        {
            // A name that was set takes priority; otherwise the part after the last '/' is
            // returned. For example, "/s/Docs/a.docx" gives "a.docx". A url with no '/' comes back
            // whole, since LastIndexOf gives -1. A null FileUrl gives null, and setting null
            // brings back the derived name.
            get { return _fileName ?? (FileUrl == null ? null : FileUrl.Substring(FileUrl.LastIndexOf('/') + 1)); }
            set { _fileName = value; }
        }
        private string _fileName;
        public string ContentTypeId { get; set; }
        public string Client_Title { get; set; }
        public string ServerRedirectedEmbedUri { get; set; }
        public string ServerRedirectedEmbedUrl { get; set; }
        public bool CommentsDisabled { get; set; }
        public int CommentsDisabledScope { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
    }

    [Table("ArcListItemData")]
    public class ArcListItemData
    {
        [Key]
        public long PID { get; set; }
        [Index("IX_ListItem", 0)]
        public long ListPId { get; set; }
        public Guid ListId { get; set; }
        [Index("IX_ListItem", 1)]
        public int ListItemId { get; set; }
        /// <summary>
        /// All of an item's field values are kept together as one string.
        /// </summary>
        public string FieldValues { get; set; }
    }

    [Table("ArcAttachment")]
    public class ArcAttachment
    {
        [Key]
        public long PID { get; set; }
        public Guid ListId { get; set; }
        [Index("IX_ListItem", 0)]
        public long ListPId { get; set; }
        [Index("IX_ListItem", 1)]
        public int ListItemId { get; set; }
        /// <summary>
        /// OrderN keeps each attachment's position among the item's attachments.
        /// </summary>
        public int OrderN { get; set; }
        public string FileName { get; set; }
        public string FileNameAsPathDecodeUrl { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string ServerRelativePathDecodeUrl { get; set; }
    }
}
