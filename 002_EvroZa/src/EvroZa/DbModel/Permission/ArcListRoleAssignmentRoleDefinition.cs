/*
 * Records role definition bindings on lists. The inherited four-part key at orders 0 to 3 is
 * extended with ListPId at order 4, and ListId is not part of the key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcListRoleAssignmentRoleDefinition")]
    public class ArcListRoleAssignmentRoleDefinition : ArcRoleAssignmentRoleDefinitionBindItem
    {
        [Key]
        [Column(Order = 4)]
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
