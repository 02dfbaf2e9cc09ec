/*
 * Maps one site per row in the ArcSite table: settings flags, URLs, upgrade and audit data, and
 * references to an owner, a secondary contact, a group and a root web. The group and the root web
 * are each stored twice, as an integer PId and as a Guid Id, while the owner and the secondary
 * contact are plain ints. MaxItemsPerThrottledOperation is exposed as a uint but is persisted
 * through a long column, because EF6 cannot map uint.
 */
using EvroZa.Model;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcSite")]
    public class ArcSite : IKey, IClientObject
    {
        /// <summary>
        /// PID is the surrogate primary key. As a lone long key with no DatabaseGenerated
        /// attribute, it follows EF6's identity convention, so the database assigns it on insert.
        /// </summary>
        [Key]
        public Int64 PID
        {
            get; set;
        }

        public string DecodedResourcePath
        {
            get; set;
        }

        public int OwnerId
        {
            get; set;
        }

        public bool NeedsB2BUpgrade
        {
            get; set;
        }

        /// <summary>
        /// NotMapped keeps this property out of the table, and reads and writes go through
        /// MaxItemsPerThrottledOperationValue. The getter's cast is unchecked, so a stored value
        /// outside the uint range wraps: 4294967296 reads back as 0, and -1 reads back as
        /// 4294967295. A value set through this property always fits, because uint widens to long
        /// without loss.
        /// </summary>
        [NotMapped]
        public uint MaxItemsPerThrottledOperation
        {
            get { return (uint)MaxItemsPerThrottledOperationValue; } set { MaxItemsPerThrottledOperationValue = value; }
        }

        // EF6 maps no uint: the value is kept in this column
        [Column("MaxItemsPerThrottledOperation")]
        public long MaxItemsPerThrottledOperationValue
        {
            get; set;
        }

        public string LockIssue
        {
            get; set;
        }

        /// <summary>
        /// Index adds a non-unique index on the Guid, separate from the PID key, so lookups by Id
        /// do not need a scan. Nothing here stops two rows from sharing the same Guid.
        /// </summary>
        [Index]
        public Guid Id
        {
            get; set;
        }
        /// <summary>
        /// GroupPId and GroupId, like RootWebPId and RootWebId, are two forms of one reference.
        /// Nothing here keeps them in step, so whoever writes a row must set both.
        /// </summary>
        public int GroupPId
        {
            get; set;
        }
        public Guid GroupId
        {
            get; set;
        }

        public string GeoLocation
        {
            get; set;
        }

        public string PrimaryUri
        {
            get; set;
        }
        
        public bool DisableFlows
        {
            get; set;
        }
        
        public bool DisableCompanyWideSharingLinks
        {
            get; set;
        }
        
        public bool DisableAppViews
        {
            get; set;
        }

        public string ComplianceAttribute
        {
            get; set;
        }
        
        public int CompatibilityLevel
        {
            get; set;
        }
        public bool CommentsOnSitePagesDisabled
        {
            get;
            set;
        }

        public bool ExternalSharingTipsEnabled
        {
            get; set;
        }

        public bool ReadOnly
        {
            get; set;
        }

        public string RequiredDesignerVersion
        {
            get; set;
        }

        public string Url
        {
            get; set;
        }


        public bool Upgrading
        {
            get; set;
        }

        /// <summary>
        /// DateTime is non-nullable, so a site with no scheduled upgrade still stores a date, which
        /// is DateTime.MinValue unless one is set.
        /// </summary>
        public DateTime UpgradeScheduledDate
        {
            get; set;
        }

       
        public bool UpgradeScheduled
        {
            get; set;
        }
        public DateTime UpgradeReminderDate
        {
            get; set;
        }

        
        public bool UIVersionConfigurationEnabled
        {
            get; set;
        }

        
        public bool TrimAuditLog
        {
            get; set;
        }

        public string StatusBarText
        {
            get; set;
        }

        public string StatusBarLink
        {
            get; set;
        }

        public bool ShowUrlStructure
        {
            get; set;
        }

        public bool ShowPeoplePickerSuggestionsForGuestUsers
        {
            get; set;
        }

        public bool ShareByLinkEnabled
        {
            get; set;
        }
        
        public bool ShareByEmailEnabled
        {
            get; set;
        }

        public string ServerRelativeUrl
        {
            get; set;
        }

        public string DecodedServerRelativePath
        {
            get; set;
        }

        public int SecondaryContactId
        {
            get; set;
        }

        public int SandboxedCodeActivationCapability
        {
            get; set;
        }

        public int RootWebPId
        {
            get; set;
        }
        public Guid RootWebId
        {
            get; set;
        }

        public string Classification
        {
            get; set;
        }

        public bool CanUpgrade
        {
            get; set;
        }

        public int AuditLogTrimmingRetention
        {
            get; set;
        }

        public int AuditFlags
        {
            get; set;
        }

        public bool AllowCreateDeclarativeWorkflow
        {
            get; set;
        }

        public bool AllowDesigner
        {
            get; set;
        }

        
        public bool AllowMasterPageEditing
        {
            get; set;
        }

        
        public bool AllowSaveDeclarativeWorkflowAsTemplate
        {
            get; set;
        }

        
        public bool AllowSavePublishDeclarativeWorkflow
        {
            get; set;
        }

        
        public bool AllowSelfServiceUpgrade
        {
            get; set;
        }

        
        public bool AllowRevertFromTemplate
        {
            get; set;
        }

        
        public bool AllowSelfServiceUpgradeEvaluation
        {
            get; set;
        }

    }
}
