/*
 * Links a web to principals. The key (WebPId, PrincipalPId) stores each pair once, and WebId holds
 * the web's Guid without an index.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcWebRoleAssignmentPrincipal")]
    public class ArcWebRoleAssignmentPrincipal
    {
        [Key]
        [Column(Order = 0)]
        public int WebPId
        {
            get; set;
        }
        public Guid WebId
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
