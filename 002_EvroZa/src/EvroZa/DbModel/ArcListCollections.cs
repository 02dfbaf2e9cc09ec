/*
 * Link tables that tie a list to its fields, views and content types. Each key is the list PID
 * plus the member's PID, so a pair is stored only once. The server ids sit beside them in their
 * own indexes, and OrderN keeps the member's position within the list.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcListFieldCollection")]
    public class ArcListFieldCollection
    {
        [Key]
        [Column(Order = 0)]
        public long ListPId { get; set; }
        /// <summary>
        /// Column orders 1 and 3 only place the Guid columns; they are not part of the key.
        /// </summary>
        [Index]
        [Column(Order = 1)]
        public Guid ListId { get; set; }
        [Key]
        [Column(Order = 2)]
        public long FieldPId { get; set; }
        [Index]
        [Column(Order = 3)]
        public Guid FieldId { get; set; }
        public int OrderN { get; set; }
    }

    [Table("ArcListViewCollection")]
    public class ArcListViewCollection
    {
        [Key]
        [Column(Order = 0)]
        public long ListPId { get; set; }
        [Index]
        [Column(Order = 1)]
        public Guid ListId { get; set; }
        [Key]
        [Column(Order = 2)]
        public long ViewPId { get; set; }
        [Index]
        [Column(Order = 3)]
        public Guid ViewId { get; set; }
        public int OrderN { get; set; }
    }

    [Table("ArcListContentTypeCollection")]
    public class ArcListContentTypeCollection
    {
        [Key]
        [Column(Order = 0)]
        public long ListPId { get; set; }
        [Index]
        [Column(Order = 1)]
        public Guid ListId { get; set; }
        [Key]
        [Column(Order = 2)]
        public long ContentTypePId { get; set; }
        /// <summary>
        /// Content types are identified on the server side by their id string, not by a Guid.
        /// </summary>
        [Index]
        [Column(Order = 3)]
        public string ContentTypeId { get; set; }
        public int OrderN { get; set; }
    }
}
