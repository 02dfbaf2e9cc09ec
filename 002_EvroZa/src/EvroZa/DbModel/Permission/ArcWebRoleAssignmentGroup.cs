/*
 * Records group role assignments on webs, keyed on the inherited GroupId and then on WebId, the
 * Guid rather than WebPId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcWebRoleAssignmentGroup")]
    public class ArcWebRoleAssignmentGroup : ArcRoleAssignmentGroup
    {
        [Key]
        [Column(Order = 1)]
        public Guid WebId
        {
            get; set;
        }
    }
}
