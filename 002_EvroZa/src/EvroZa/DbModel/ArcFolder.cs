/*
 * Entity class for the catalog table of folders: PID is the catalog key, UniqueId (the server's
 * folder id) is indexed for lookup, and ParentFolderId holds the parent's id in the same form.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcFolder")]
    public class ArcFolder
    {
        [Key]
        public long PID { get; set; }
        [Index]
        public Guid UniqueId { get; set; }
        public Guid ParentFolderId { get; set; }
        public string Name { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string DecodedServerRelativePath { get; set; }
        public string ProgID { get; set; }
        public string WelcomePage { get; set; }
        public int ItemCount { get; set; }
        public DateTime TimeCreated { get; set; }
        public DateTime TimeLastModified { get; set; }
        public bool Exists { get; set; }
        public bool IsWOPIEnabled { get; set; }
    }
}
