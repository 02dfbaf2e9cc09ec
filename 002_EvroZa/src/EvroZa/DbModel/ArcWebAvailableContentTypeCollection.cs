/*
 * Links a web to its available content types, each with an OrderN position. The primary key is
 * (WebPId, ContentTypePId), sorted by Column Order 0 then 3. WebId and ContentTypeId each get
 * their own non-unique index, and their Column Order values play no part in the key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWebAvailableContentTypeCollection")]
    public class ArcWebAvailableContentTypeCollection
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
        [Index]
        [Column(Order = 2)]
        public string ContentTypeId
        {
            get; set;
        }
        [Key]
        [Column(Order = 3)]
        public Int64 ContentTypePId
        {
            get; set;
        }
        public int OrderN
        {
            get; set;
        }

    }
}
