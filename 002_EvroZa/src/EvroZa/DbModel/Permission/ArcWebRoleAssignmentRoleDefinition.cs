/*
 * Records role definition bindings on webs. The four inherited key columns at orders 0 to 3 are
 * followed by WebPId at order 4, and WebId is not part of the key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcWebRoleAssignmentRoleDefinition")]
    public class ArcWebRoleAssignmentRoleDefinition : ArcRoleAssignmentRoleDefinitionBindItem
    {
        [Key]
        [Column(Order = 4)]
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
