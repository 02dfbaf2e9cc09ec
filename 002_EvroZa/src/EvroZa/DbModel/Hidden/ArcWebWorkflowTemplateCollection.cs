/*
 * Link table recording which workflow templates a web has, keyed on the pair of web id and
 * template id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcWebWorkflowTemplateCollection")]
    public class ArcWebWorkflowTemplateCollection
    {
        [Key()]
        public Guid WebId { get; set; }
        [Key()]
        public Guid WorkflowTemplateId { get; set; }
    }
}
