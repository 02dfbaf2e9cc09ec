/*
 * Links a list to principals. The key (ListPId, PrincipalPId) stores each pair once, and ListId
 * holds the list's Guid without an index.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcListRoleAssignmentPrincipal")]
    public class ArcListRoleAssignmentPrincipal
    {
        [Key]
        [Column(Order = 0)]
        public int ListPId
        {
            get; set;
        }
        public Guid ListId
        {
            get; set;
        }
        [Key]
        [Column(Order = 1)]
        public int PrincipalPId
        {
            get; set;
        }
    }
}
