/*
 * Link table joining a web to the quick-launch navigation nodes it shows, with the web id and node
 * id together as key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcWebQuickLanchNavigationCollection")]
    public class ArcWebQuickLanchNavigationCollection
    {
        [Key()]
        public Guid WebId { get; set; }
        [Key()]
        public int QuickLanchNavigationNodeId { get; set; }
    }
}
