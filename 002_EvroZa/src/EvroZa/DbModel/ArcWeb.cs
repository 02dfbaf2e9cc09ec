/*
 * Maps one web per row in ArcWeb: display, navigation, sharing and workflow flags, URLs, the
 * associated owner, member and visitor group ids, and references to a parent web, root folder,
 * design package, user info list and app instance. Most object references are kept as a pair of an
 * integer PId and a Guid Id. PID is the primary key and Id has a separate index, the same
 * arrangement as ArcSite. The link tables for fields, content types, folders, groups, users and
 * role definitions key on WebPId and also carry WebId.
 */
using EvroZa.Model;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcWeb")]
    public class ArcWeb : IKey, IClientObject
    {
        /// <summary>
        /// A lone long key without a DatabaseGenerated attribute follows EF6's identity convention.
        /// The database assigns PID on insert, so its value is known only after saving.
        /// </summary>
        [Key]
        public Int64 PID
        {
            get; set;
        }

        public string AlternateCssUrl
        {
            get; set;
        }

        public bool DocumentLibraryCalloutOfficeWebAppPreviewersDisabled
        {
            get; set;
        }

        public bool EnableMinimalDownload
        {
            get; set;
        }

        /// <summary>
        /// A non-unique index for lookups by Guid. Unlike PID, this Guid is not generated by the
        /// database and is written exactly as given.
        /// </summary>
        [Index]
        public Guid Id
        {
            get; set;
        }

        public bool IsMultilingual
        {
            get; set;
        }

        public uint Language
        {
            get; set;
        }

        /// <summary>
        /// Non-nullable DateTime, so this date, LastItemUserModifiedDate and Created always hold a
        /// value.
        /// </summary>
        public DateTime LastItemModifiedDate
        {
            get; set;
        }

        public DateTime LastItemUserModifiedDate
        {
            get; set;
        }

        public string MasterUrl
        {
            get; set;
        }

        public bool DisableFlows
        {
            get; set;
        }

        public bool DisableAppViews
        {
            get; set;
        }

        public int DesignPackagePId
        {
            get; set;
        }
        public Guid DesignPackageId
        {
            get; set;
        }

        public string DesignerDownloadUrlForCurrentUser
        {
            get; set;
        }

        /// <summary>
        /// These group ids are plain ints, the same type as ArcGroup.Id, and have no Guid
        /// companion, unlike the PId/Id pairs elsewhere in the row.
        /// </summary>
        public int AssociatedMemberGroupId
        {
            get; set;
        }
        public int AssociatedOwnerGroupId
        {
            get; set;
        }
        public int AssociatedVisitorGroupId
        {
            get; set;
        }

        public int AuthorId
        {
            get; set;
        }

        public bool CommentsOnSitePagesDisabled
        {
            get; set;
        }

        /// <summary>
        /// Int16 maps to a two-byte integer column, so only values from -32768 to 32767 can be
        /// assigned.
        /// </summary>
        public Int16 Configuration
        {
            get; set;
        }

        public bool ContainsConfidentialInfo
        {
            get; set;
        }

        public DateTime Created
        {
            get; set;
        }

        public int CurrentUserId
        {
            get; set;
        }

        public string CustomMasterUrl
        {
            get; set;
        }

        public string Description
        {
            get; set;
        }

        public bool MembersCanShare
        {
            get; set;
        }
        public bool NavigationUseShared
        {
            get; set;
        }

        public bool NoCrawl
        {
            get; set;
        }

        public bool NotificationsInOneDriveForBusinessEnabled
        {
            get; set;
        }

        /// <summary>
        /// Kept as a single string column rather than as a related table of language rows.
        /// </summary>
        public string SupportedUILanguageIds
        {
            get; set;
        }

        public bool SyndicationEnabled
        {
            get; set;
        }

        public bool TenantTagPolicyEnabled
        {
            get; set;
        }

        public string ThemedCssFolderUrl
        {
            get; set;
        }

        public bool ThirdPartyMdmEnabled
        {
            get; set;
        }

        public int SiteUserInfoListPId
        {
            get; set;
        }
        public Guid SiteUserInfoListId
        {
            get; set;
        }

        public string Title
        {
            get; set;
        }

        public bool HorizontalQuickLaunch
        {
            get; set;
        }

        public bool TreeViewEnabled
        {
            get; set;
        }

        public int UIVersion
        {
            get; set;
        }

        public bool UIVersionConfigurationEnabled
        {
            get; set;
        }

        public string Url
        {
            get; set;
        }

        /// <summary>
        /// Both parent references are nullable, unlike the other PId/Id pairs, so a web can be
        /// stored without a parent. Nothing here requires the two to be null together.
        /// </summary>
        public int? ParentWebPId
        {
            get; set;
        }
        public Guid? ParentWebId
        {
            get; set;
        }

        public string WebTemplate
        {
            get; set;
        }

        public string SiteLogoUrl
        {
            get; set;
        }

        public string SiteLogoDescription
        {
            get; set;
        }

        public bool NotificationsInSharePointEnabled
        {
            get; set;
        }

        public bool OverwriteTranslationsOnChange
        {
            get; set;
        }
        public string DecodedResourcePath
        {
            get; set;
        }

        public bool PreviewFeaturesEnabled
        {
            get; set;
        }

        public bool QuickLaunchEnabled
        {
            get; set;
        }

        public bool RecycleBinEnabled
        {
            get; set;
        }

        /// <summary>
        /// Held as Int64, the same type as the PID keys of ArcSite and ArcWeb, rather than as a
        /// PId/Guid pair.
        /// </summary>
        public Int64 ArcRegionalSettingsId
        {
            get; set;
        }

        public string RequestAccessEmail
        {
            get; set;
        }

        public int RootFolderPId
        {
            get;set;
        }
        public Guid RootFolderId
        {
            get; set;
        }

        public bool SaveSiteAsTemplateEnabled
        {
            get; set;
        }

        public string DecodedServerRelativePath
        {
            get; set;
        }

        public string ServerRelativeUrl
        {
            get; set;
        }

        public bool ShowUrlStructureForCurrentUser
        {
            get; set;
        }

        public int AppInstancePId
        {
            get; set;
        }
        public Guid AppInstanceId
        {
            get; set;
        }

        /// <summary>
        /// A single string column with no MaxLength, so EF gives it the provider's unbounded string
        /// type.
        /// </summary>
        public string AllProperties
        {
            get; set;
        }

        public bool AllowCreateDeclarativeWorkflowForCurrentUser
        {
            get; set;
        }

        public bool AllowDesignerForCurrentUser
        {
            get; set;
        }

        public bool AllowAutomaticASPXPageIndexing
        {
            get; set;
        }
        public bool AllowRevertFromTemplateForCurrentUser
        {
            get; set;
        }

        public bool AllowRssFeeds
        {
            get; set;
        }
        public bool AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser
        {
            get; set;
        }

        public bool AllowSavePublishDeclarativeWorkflowForCurrentUser
        {
            get; set;
        }
        public bool AllowMasterPageEditingForCurrentUser
        {
            get; set;
        }
        public bool HasUniqueRoleAssignments
        {
            get; set;
        }
    }
}
