/*
 * Link table recording which workflow associations a web has, keyed on the pair of web id and
 * association id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcWebWorkflowAssociationCollection")]
    public class ArcWebWorkflowAssociationCollection
    {
        [Key()]
        public Guid WebId { get; set; }
        [Key()]
        public Guid WorkflowAssociationId { get; set; }
    }
}
