/*
 * Link table recording which user custom actions a web has, keyed on the pair of web id and action
 * id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcWebUserCustomActionCollection")]
    public class ArcWebUserCustomActionCollection
    {
        [Key()]
        public Guid WebId { get; set; }
        [Key()]
        public Guid UserCustomActionId { get; set; }
    }
}
