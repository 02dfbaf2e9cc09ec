/*
 * Entity for one workflow association, keyed by Id. It holds the association's name, association
 * data, the titles of its task and history lists, and flags for manual start and for automatic
 * start on create or change. ListId and WebId hold the owning list and web. Created and Modified
 * are non-nullable DateTime, so each row needs both.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcWorkflowAssociation")]
    public class ArcWorkflowAssociation
    {
        public string Name { get; set; }
        public DateTime Modified { get; set; }
        public Guid ListId { get; set; }
        public bool IsDeclarative { get; set; }
        public string InternalName { get; set; }
        public string InstantiationUrl { get; set; }
        [Key()]
        public Guid Id { get; set; }
        public string HistoryListTitle { get; set; }
        public bool Enabled { get; set; }
        public string Description { get; set; }
        public DateTime Created { get; set; }
        public Guid BaseId { get; set; }
        public bool AutoStartCreate { get; set; }
        public bool AutoStartChange { get; set; }
        public string AssociationData { get; set; }
        public bool AllowManual { get; set; }
        public string TaskListTitle { get; set; }
        public Guid WebId { get; set; }
    }
}
