/*
 * Links a web to its content types, each with an OrderN position. The key (WebPId, ContentTypePId)
 * allows one row per pair, and WebId and the string ContentTypeId are indexed separately for
 * lookups by those forms.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWebContentTypeCollection")]
    public class ArcWebContentTypeCollection
    {
        [Key]
        [Column(Order = 0)]
        public Int64 WebPId
        {
            get; set;
        }
        [Index]
        [Column(Order = 1)]
        public Guid WebId
        {
            get; set;
        }
        [Key]
        [Column(Order = 2)]
        public Int64 ContentTypePId
        {
            get; set;
        }
        [Index]
        [Column(Order = 3)]
        public string ContentTypeId
        {
            get; set;
        }
        public int OrderN
        {
            get; set;
        }

    }
}
