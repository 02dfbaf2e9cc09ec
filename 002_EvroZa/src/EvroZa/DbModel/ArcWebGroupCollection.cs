/*
 * Links a web to its groups. The key (WebPId, GroupId) combines the web's long PId with the
 * group's plain int id, and WebId is indexed for Guid lookups.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWebGroupCollection")]
    public class ArcWebGroupCollection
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
        public int GroupId
        {
            get; set;
        }
    }
}
