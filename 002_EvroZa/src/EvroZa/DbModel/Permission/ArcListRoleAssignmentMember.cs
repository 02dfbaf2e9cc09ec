/*
 * Records member role assignments on lists. The key is ListPId at order 0 plus the inherited Id at
 * order 2, and ListId sits outside it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcListRoleAssignmentMember")]
    public class ArcListRoleAssignmentMember : RoleAssignmentMember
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
    }
}
