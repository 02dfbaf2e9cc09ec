/*
 * Base type that gives every subclass GroupId as its first key column, so subclasses add their key
 * columns from order 1.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    public class ArcRoleAssignmentGroup
    {
        [Key]
        [Column(Order = 0)]
        public int GroupId
        {
            get; set;
        }
    }
}
