/*
 * Records member role assignments on list items. The key order is ListPId, ListItemId, then the
 * inherited Id at order 2, while ListId is a plain column outside the key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcListItemRoleAssignmentMember")]
    public class ArcListItemRoleAssignmentMember : RoleAssignmentMember
    {
        [Key]
        [Column(Order = 0)]
        public int ListPId
        {
            get; set;
        }
        public Guid ListId
        {
            get; set;
        }

        [Key]
        [Column(Order = 1)]
        public int ListItemId
        {
            get; set;
        }
    }
}
