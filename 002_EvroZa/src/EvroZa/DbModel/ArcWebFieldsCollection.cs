/*
 * Links a web to its fields, each with an OrderN position. The composite key (WebPId, FieldPId)
 * takes each pair once, and the Guid twins WebId and FieldId each get a separate non-unique index
 * for lookups.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWebFieldsCollection")]
    public class ArcWebFieldsCollection
    {
        [Key]
        [Column(Order = 0)]
        public Int64 WebPId
        {
            get; set;
        }
        [Index]
        [Column(Order = 1)]
        public Guid WebId
        {
            get; set;
        }
        [Key]
        [Column(Order = 2)]
        public Int64 FieldPId
        {
            get; set;
        }
        [Index]
        [Column(Order = 3)]
        public Guid FieldId
        {
            get; set;
        }
        public int OrderN
        {
            get; set;
        }

    }
}
