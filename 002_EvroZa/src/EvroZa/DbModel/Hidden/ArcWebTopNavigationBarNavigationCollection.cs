/*
 * Pairs a web id with a top navigation bar node id; with no Table attribute, EF conventions pick
 * the table name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace EvroZa.DbModel.Hidden
{
    public class ArcWebTopNavigationBarNavigationCollection
    {
        [Key()]
        public Guid WebId { get; set; }
        [Key()]
        public int WebTopNavigationBar { get; set; }
    }
}
