/*
 * Links a web to its available fields, one row per (WebPId, FieldPId) key pair. WebId and FieldId
 * repeat those references as Guids, and each has its own non-unique index, so a row can be found
 * by either form.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWebAvailableFieldCollection")]
    public class ArcWebAvailableFieldCollection
    {
        [Key]
        [Column(Order = 0)]
        public int WebPId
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
        public int FieldPId
        {
            get; set;
        }
        [Index]
        [Column(Order = 3)]
        public Guid FieldId
        {
            get; set;
        }

    }
}
