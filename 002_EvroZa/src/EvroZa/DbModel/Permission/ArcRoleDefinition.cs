/*
 * Base type for role definition rows. Id and RoleOrder form the key at orders 0 and 1, so
 * subclasses start their own key columns at order 2. RoleTypeKind is stored as a plain int.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    public class ArcRoleDefinition
    {
        public string Description
        {
            get; set;
        }
        public bool Hidden
        {
            get; set;
        }
        [Key]
        [Column(Order = 0)]
        public int Id
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }
        [Key]
        [Column(Order = 1)]
        public int RoleOrder
        {
            get; set;
        }
        public int RoleTypeKind
        {
            get; set;
        }

    }
}
