/*
 * Base type for member role assignment rows, holding the principal's id, login name, title, hidden
 * flag and type. Id sits at key order 2, which leaves orders 0 and 1 for the subclasses' scope
 * columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    public class RoleAssignmentMember
    {
        [Key]
        [Column(Order = 2)]
        public int Id
        {
            get; set;
        }
        public bool IsHiddenInUI
        {
            get; set;
        }
        public string LoginName
        {
            get; set;
        }
        public string Title
        {
            get; set;
        }
        public int PrincipalType
        {
            get; set;
        }
    }
}
