/*
 * Records group role assignments on list items. The key is the inherited GroupId at order 0, then
 * ListId and ListItemId, giving one row per group and item.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcListItemRoleAssignmentGroup")]
    public class ArcListItemRoleAssignmentGroup : ArcRoleAssignmentGroup
    {
        [Key]
        [Column(Order = 1)]
        public Guid ListId
        {
            get; set;
        }

        [Key]
        [Column(Order = 2)]
        public int ListItemId
        {
            get; set;
        }
    }
}
