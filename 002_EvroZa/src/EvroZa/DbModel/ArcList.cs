/*
 * Catalog row for one list, mapped by Entity Framework data annotations to the ArcList table, with
 * one column per property. Besides the list's settings, it records where the list sits, naming the
 * parent web both by Guid and by that web's catalog PID. It implements IClientObject, so code that
 * takes webs, lists and list items through that interface accepts it too. It also implements IKey.
 */
using EvroZa.Model;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcList")]
    public class ArcList : IKey, IClientObject
    {
        /// <summary>
        /// PID is the primary key, not the Guid Id.
        /// </summary>
        [Key]
        public long PID { get; set; }
        /// <summary>
        /// Id is indexed but not declared unique, so the index speeds lookups by Guid without
        /// keeping two rows from sharing an Id.
        /// </summary>
        [Index]
        public Guid Id { get; set; }
        public Guid ParentWebId { get; set; }
        /// <summary>
        /// This is indexed so that the lists of one web can be fetched by the web's catalog PID.
        /// ParentWebId, just above, names the same parent by Guid.
        /// </summary>
        [Index]
        public long ParentWebPId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// BaseTemplate is the number that ListExtension.IsSupport and IsDocument test. For
        /// example, 101 counts as a supported document library, 100 as a supported plain list, and
        /// a number in neither set is unsupported.
        /// </summary>
        public int BaseTemplate { get; set; }
        public int BaseType { get; set; }
        /// <summary>
        /// These dates are non-nullable DateTime values, so a date that is never set is stored as
        /// DateTime.MinValue rather than as null.
        /// </summary>
        public DateTime Created { get; set; }
        public string RootFolderName { get; set; }
        public Guid RootFolderId { get; set; }
        public string ContentTypeOrder { get; set; }
        public string DefaultViewUrl { get; set; }
        public Guid DefaultViewId { get; set; }
        public string DecodedDefaultViewPath { get; set; }
        public string DefaultDisplayFormUrl { get; set; }
        public string DefaultEditFormUrl { get; set; }
        public string DefaultNewFormUrl { get; set; }
        public Guid DefaultContentApprovalWorkflowId { get; set; }
        public bool DefaultItemOpenUseListSetting { get; set; }
        public string ImageUrl { get; set; }
        public string DecodedImagePath { get; set; }
        public string EntityTypeName { get; set; }
        public string ListItemEntityTypeFullName { get; set; }
        public string DocumentTemplateUrl { get; set; }
        public string Direction { get; set; }
        public string ValidationMessage { get; set; }
        public string ValidationFormula { get; set; }
        public string SchemaXml { get; set; }
        public string DataSource { get; set; }
        public Guid TemplateFeatureId { get; set; }
        public Guid TemplateFeaturePId { get; set; }
        /// <summary>
        /// These int columns hold enumeration values by number, and readers have to cast them back.
        /// </summary>
        public int DraftVersionVisibility { get; set; }
        public int ReadSecurity { get; set; }
        public int WriteSecurity { get; set; }
        public int PageRenderType { get; set; }
        public int MajorWithMinorVersionsLimit { get; set; }
        public int MajorVersionLimit { get; set; }
        public int ListExperienceOptions { get; set; }
        public int ItemCount { get; set; }
        public int BrowserFileHandling { get; set; }
        public DateTime LastItemUserModifiedDate { get; set; }
        public DateTime LastItemModifiedDate { get; set; }
        public DateTime LastItemDeletedDate { get; set; }
        public bool Hidden { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public bool IrmReject { get; set; }
        public bool IrmExpire { get; set; }
        public bool IrmEnabled { get; set; }
        public bool HasExternalDataSource { get; set; }
        public bool ForceCheckout { get; set; }
        public bool FileSavePostProcessingEnabled { get; set; }
        public bool ExemptFromBlockDownloadOfNonViewableFiles { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableModeration { get; set; }
        public bool EnableMinorVersions { get; set; }
        public bool EnableFolderCreation { get; set; }
        public bool EnableAttachments { get; set; }
        public bool EnableAssignToEmail { get; set; }
        public bool IsApplicationList { get; set; }
        public bool IsCatalog { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsSiteAssetsLibrary { get; set; }
        public bool IsSystemList { get; set; }
        public bool ServerTemplateCanCreateFolders { get; set; }
        public bool ParserDisabled { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool NoCrawl { get; set; }
        public bool MultipleDataList { get; set; }
        public bool AllowContentTypes { get; set; }
        public bool AllowDeletion { get; set; }
        public bool ContentTypesEnabled { get; set; }
        public bool CrawlNonDefaultViews { get; set; }
    }
}
