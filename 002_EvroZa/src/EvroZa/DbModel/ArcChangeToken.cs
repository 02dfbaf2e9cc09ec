/*
 * Entity classes mapped by data annotations to tables that store change-token strings and pending
 * ("Incomplete") web, list and list-item records. ArcChangeToken supplies the inherited
 * StringValue column to the three token tables. Each token table is keyed by a numeric pid and
 * also carries an indexed Guid.
 */
using Pellara.Office365.Exchange.DbUtil;
using EvroZa.Model;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    /// <summary>
    /// StringValue has no key of its own; each derived table stores it next to its own key columns.
    /// </summary>
    public class ArcChangeToken
    {
        public string StringValue { get; set; }
    }

    [Table("ArcListChangeToken")]
    public class ArcListChangeToken : ArcChangeToken, IIncrementalPid
    {
        /// <summary>
        /// By Entity Framework convention an int key with no DatabaseGenerated attribute becomes an
        /// identity column, so the database assigns ListPId, unlike WebPId below.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public int ListPId { get; set; }
        [Index]
        public Guid ListId { get; set; }

        /// <summary>
        /// Not mapped: exposes ListId as text for IIncrementalPid. The setter parses with new Guid,
        /// which throws on null or malformed text.
        /// </summary>
        [NotMapped]
        public string DbName
        {
            get { return this.ListId.ToString(); }
            set { this.ListId = new Guid(value); }
        }

        /// <summary>
        /// Alias of StringValue, so the token is not stored in a second column.
        /// </summary>
        [NotMapped]
        public string DbIncrementStringValue
        {
            get { return this.StringValue; }
            set { this.StringValue = value; }
        }
    }

    [Table("ArcWebChangeToken")]
    public class ArcWebChangeToken : ArcChangeToken
    {
        /// <summary>
        /// Generation is set to None, so the caller must assign WebPId before saving.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long WebPId { get; set; }
        [Index]
        public Guid WebId { get; set; }
    }

    [Table("ArcSiteChange")]
    [Obsolete("Now it's used to record the pid.")]
    public class ArcSiteChange : ArcChangeToken
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int SitePId { get; set; }
        [Index]
        public Guid SiteId { get; set; }
    }

    [Table("ArcWebIncomplete")]
    public class ArcWebIncomplete
    {
        public long WebPId { get; set; }
        public Guid WebId { get; set; }
        /// <summary>
        /// Keyed by SiteUrl, so the table holds at most one row per URL.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string SiteUrl { get; set; }
    }

    [Table("ArcListIncomplete")]
    public class ArcListIncomplete
    {
        public long ListPId { get; set; }
        [System.ComponentModel.DataAnnotations.Key]
        public Guid ListId { get; set; }
        public Guid WebId { get; set; }
    }

    [Table("ArcListItemIncomplete")]
    public class ArcListItemIncomplete
    {
        [Index]
        public long ListPId { get; set; }
        /// <summary>
        /// Composite key with ListId first and ListItemId second, so the table holds one row per
        /// item per list.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [Column(Order = 0)]
        public Guid ListId { get; set; }
        [System.ComponentModel.DataAnnotations.Key]
        [Column(Order = 1)]
        public int ListItemId { get; set; }
        public Guid WebId { get; set; }
    }
}
