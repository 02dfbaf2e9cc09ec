/*
 * Records member role assignments on webs. The key is WebPId at order 0 plus the inherited Id at
 * order 2, with WebId outside the key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcWebRoleAssignmentMember")]
    public class ArcWebRoleAssignmentMember : RoleAssignmentMember
    {
        [Key]
        [Column(Order = 0)]
        public int WebPId
        {
            get; set;
        }
        public Guid WebId
        {
            get; set;
        }
    }
}
