/*
 * Link table recording which user ids belong to a web, keyed on the web id and user id pair.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcWebUserCollection")]
    public class ArcWebUserCollection
    {
        [Key()]
        public Guid WebId { get; set; }
        [Key()]
        public int UserId { get; set; }
    }
}
