/*
 * Entity for one workflow template, keyed by Id, with its name, description, association URL and
 * the same manual and automatic-start flags that ArcWorkflowAssociation carries.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcWorkflowTemplate")]
    public class ArcWorkflowTemplate
    {
        public bool AllowManual { get; set; }
        public string AssociationUrl { get; set; }
        public bool AutoStartChange { get; set; }
        public bool AutoStartCreate { get; set; }
        public string Description { get; set; }
        [Key()]
        public Guid Id { get; set; }
        public bool IsDeclarative { get; set; }
        public string Name { get; set; }
    }
}
