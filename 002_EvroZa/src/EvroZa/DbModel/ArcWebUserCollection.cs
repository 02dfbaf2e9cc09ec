/*
 * Links a web to its users. The key (WebPId, UserId) keeps each pair once, and WebId is a plain,
 * unindexed column holding the web's Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWebUserCollection")]
    public class ArcWebUserCollection
    {
        [Key]
        [Column(Order = 0)]
        public Int64 WebPId
        {
            get; set;
        }
        public Guid WebId
        {
            get; set;
        }
        [Key]
        [Column(Order = 1)]
        public int UserId
        {
            get; set;
        }
    }
}
