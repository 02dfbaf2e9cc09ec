/*
 * Entity for one navigation node, mapped to the ArcNavigationNode table with Id as key; the parent
 * is held as a plain int id, with no mapped relationship.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcNavigationNode")]
    public class ArcNavigationNode
    {
        public int ParentNavigationNodeId { get; set; }
        [Key()]
        public int Id { get; set; }
        public bool IsDocLib { get; set; }
        public bool IsExternal { get; set; }
        public bool IsVisible { get; set; }
        public int ListTemplateType { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
