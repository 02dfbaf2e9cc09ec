/*
 * Binds role definitions to principals on list items. The six-part key is the inherited Id,
 * RoleOrder, PrincipalId and PrincipalType at orders 0 to 3, followed by ListPId and ListItemId.
 * ListId is not part of the key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcListItemRoleAssignmentRoleDefinition")]
    public class ArcListItemRoleAssignmentRoleDefinition : ArcRoleAssignmentRoleDefinitionBindItem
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

        [Key]
        [Column(Order = 5)]
        public int ListItemId
        {
            get; set;
        }
    }
}
