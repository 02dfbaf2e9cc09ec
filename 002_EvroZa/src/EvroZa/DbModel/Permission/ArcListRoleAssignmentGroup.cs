/*
 * Keyed on the inherited GroupId and then ListId. Because it has no Table attribute, its table
 * name comes from EF conventions.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    public class ArcListRoleAssignmentGroup : ArcRoleAssignmentGroup
    {
        [Key]
        [Column(Order =1)]
        public Guid ListId
        {
            get; set;
        }
    }
}
