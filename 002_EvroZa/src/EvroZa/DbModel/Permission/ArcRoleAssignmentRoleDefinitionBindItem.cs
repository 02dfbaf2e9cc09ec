/*
 * Extends the role definition key (Id, RoleOrder) with PrincipalId and PrincipalType at orders 2
 * and 3, so subclasses continue their key from order 4.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    public class ArcRoleAssignmentRoleDefinitionBindItem : ArcRoleDefinition
    {
        [Key]
        [Column(Order = 2)]
        public int PrincipalId
        {
            get; set;
        }
        [Key]
        [Column(Order = 3)]
        public int PrincipalType
        {
            get; set;
        }
    }
}
