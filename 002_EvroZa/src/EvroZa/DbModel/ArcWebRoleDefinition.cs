/*
 * Stores role definitions per web in ArcWebRoleDefinitionCollection. The key combines the
 * inherited Id and RoleOrder, at orders 0 and 1, with WebPId at order 2.
 */
using EvroZa.DbModel.Permission;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWebRoleDefinitionCollection")]
    public class ArcWebRoleDefinition : ArcRoleDefinition
    {
        [Key]
        [Column(Order = 2)]
        public Int64 WebPId
        {
            get; set;
        }
        [Index]
        public Guid WebId
        {
            get; set;
        }
    }
}
