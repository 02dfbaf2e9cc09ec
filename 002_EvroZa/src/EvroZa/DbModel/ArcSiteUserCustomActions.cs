/*
 * Pairs a site Guid with a user custom action Guid. The type is marked Obsolete, so any reference
 * to it raises an obsolete warning.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcSiteUserCustomActions")]
    [Obsolete("Not support now")]
    public class ArcSiteUserCustomActions
    {
        [Key]
        public Guid SiteId
        {
            get; set;
        }
        [Key]
        public Guid UserCustomActionId
        {
            get; set;
        }
    }
}
