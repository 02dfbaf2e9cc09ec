/*
 * Links users to alerts with one row per UserId and AlertId pair. The composite key is ordered
 * UserId first, so each pair is stored only once.
 */
namespace EvroZa.DbModel
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("ArcUserAlertCollection")]
    public class ArcUserAlertCollection
    {
        [Key]
        [Column(Order = 0)]
        public int UserId
        {
            get; set;
        }
        [Key]
        [Column(Order = 1)]
        public Guid AlertId
        {
            get; set;
        }
    }
}
