/*
 * Entity classes for the catalog tables of files, file versions and incomplete file records. Each
 * table has its own PID key. ArcFile and ArcFileVersion both index the pair of list PID and item
 * id under IX_ListItem, so the rows of one list item are found through that index. A version
 * points to its file through the indexed FilePId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcFile")]
    public class ArcFile
    {
        [Key]
        public long PID { get; set; }
        /// <summary>
        /// UniqueId is the server's file id, indexed separately from the catalog PID.
        /// </summary>
        [Index]
        public Guid UniqueId { get; set; }
        public Guid ListId { get; set; }
        [Index("IX_ListItem", 0)]
        public long ListPId { get; set; }
        [Index("IX_ListItem", 1)]
        public int ListItemId { get; set; }
        public Guid SiteId { get; set; }
        public long Length { get; set; }
        public int Level { get; set; }
        public int CustomizedPageStatus { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int PageRenderType { get; set; }
        public int UIVersion { get; set; }
        public int CheckOutType { get; set; }
        public DateTime TimeCreated { get; set; }
        public DateTime TimeLastModified { get; set; }
        public string LinkingUrl { get; set; }
        public string LinkingUri { get; set; }
        public string ETag { get; set; }
        public string ContentTag { get; set; }
        public string Name { get; set; }
        public string DecodedServerRelativePath { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string Title { get; set; }
        public string UIVersionLabel { get; set; }
        public string CheckInComment { get; set; }
        public bool IrmEnabled { get; set; }
        public bool Exists { get; set; }
    }

    [Table("ArcFileVersion")]
    public class ArcFileVersion
    {
        [Key]
        public long PID { get; set; }
        /// <summary>
        /// FilePId is the PID of the ArcFile row; FileId keeps the server id of the same file
        /// beside it.
        /// </summary>
        [Index]
        public long FilePId { get; set; }
        public Guid FileId { get; set; }
        public Guid ListId { get; set; }
        [Index("IX_ListItem", 0)]
        public long ListPId { get; set; }
        [Index("IX_ListItem", 1)]
        public int ListItemId { get; set; }
        public int ID { get; set; }
        public int CreatedById { get; set; }
        public int Size { get; set; }
        public long Length { get; set; }
        public DateTime Created { get; set; }
        public bool IsCurrentVersion { get; set; }
        public string CheckInComment { get; set; }
        public string Url { get; set; }
        public string VersionLabel { get; set; }
    }

    [Table("ArcFileIncomplete")]
    public class ArcFileIncomplete
    {
        [Key]
        public long PID { get; set; }
        /// <summary>
        /// Unlike the other tables, IX_ListItem here covers the list's Guid and the item id rather
        /// than ListPId, so lookups go by the server list id.
        /// </summary>
        [Index("IX_ListItem", 0)]
        public Guid ListId { get; set; }
        public Guid WebId { get; set; }
        public long ListPId { get; set; }
        [Index("IX_ListItem", 1)]
        public int ListItemId { get; set; }
        /// <summary>
        /// FileId, VersionId and FileUrl name the file and version the record refers to.
        /// </summary>
        public Guid FileId { get; set; }
        public int VersionId { get; set; }
        public string FileUrl { get; set; }
    }
}
