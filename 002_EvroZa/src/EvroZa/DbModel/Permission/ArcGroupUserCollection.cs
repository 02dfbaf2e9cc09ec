/*
 * Links groups to users, keyed on (GroupId, UserId) in that order, so a user appears in a group at
 * most once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcGroupUserCollection")]
    public class ArcGroupUserCollection
    {
        [Key]
        [Column(Order = 0)]
        public int GroupId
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
