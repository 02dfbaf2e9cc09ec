/*
 * Links users to groups by integer ids. The composite key (UserId, GroupId) allows each membership
 * pair only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcUserGroupCollection")]
    public class ArcUserGroupCollection
    {
        [Key]
        [Column(Order = 0)]
        public int UserId
        {
            get; set;
        }
        [Key]
        [Column(Order = 1)]
        public int GroupId
        {
            get; set;
        }
    }
}
