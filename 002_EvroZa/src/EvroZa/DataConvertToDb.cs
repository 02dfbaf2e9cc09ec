/*
 * Turns wrapped SharePoint client objects into the flat Arc* records that are stored in the
 * database. Convert is the entry point: it tests the incoming object against the IArc* interfaces
 * in a fixed order, takes the CSOM client object out of its ClientObjectBase<T> wrapper, and
 * passes it to the private converter for that kind; anything unmatched yields null. Every
 * converter copies already-loaded client properties into a new record, because CSOM throws when an
 * unloaded property is read. Most converters also read CloudConfig.Instance.SharePointLocalServer;
 * when it is true, a set of properties is not read and a fixed default (false, 0, empty string,
 * Guid.Empty or DateTime.MinValue) is stored instead. Some related objects are checked before
 * their ids are read, and failures on a few of them are swallowed or logged so the rest of the
 * record is still produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util.Setting;
using EvroZa.DbModel;
using EvroZa.Model;
using EvroZa.Network.Model;
using EvroZa.Network.Utils;
using Microsoft.SharePoint.Client;

namespace EvroZa
{
    /// <summary>
    /// client object convert to database object
    /// </summary>
    public class DataConvertToDb: IDataConvertToDb
    {
        /// <summary>
        /// Builds a change-token record for a web. The cast needs web to be a
        /// ClientObjectBase&lt;Web&gt; wrapper and throws InvalidCastException otherwise. WebId and
        /// WebPId come from the wrapper's own properties, and only the token's StringValue is read
        /// from the underlying client web, so CurrentChangeToken must already be loaded on it.
        /// </summary>
        public ArcWebChangeToken ConvertToWebChangeToken(IArcWeb web)
        {
            var clientWeb = ((ClientObjectBase<Web>) web).ClientObject;
            return new ArcWebChangeToken()
            {
                StringValue = clientWeb.CurrentChangeToken.StringValue,
                WebId = web.Id,
                WebPId = web.PID
            };
        }
        
        /// <summary>
        /// Dispatches on the runtime interface of obj. Branches are tried in the order written and
        /// the first match returns, so an object implementing two of these interfaces is converted
        /// only by the earlier branch. Each branch casts to the matching ClientObjectBase&lt;T&gt;;
        /// a wrapper of another generic type throws InvalidCastException instead of falling
        /// through. The return type is object, so callers must cast the result to the Arc* record
        /// they expect.
        /// </summary>
        public object Convert(object obj)
        {
            if (obj is IArcWeb)
            {
                // The is test above has already passed, so the as/cast pair yields the wrapper and
                // its ClientObject is what the converter reads.
                var web = ((ClientObjectBase<Web>) (obj as IArcWeb)).ClientObject;

                return ConvertToArcWeb(web);
            }
            
            if (obj is IArcList)
            {
                List list = ((ClientObjectBase<List>)(obj as IArcList)).ClientObject;
                
                return ConvertToArcList(list);
            }
            if (obj is IArcField)
            {
                Field field = ((ClientObjectBase<Field>) (obj as IArcField)).ClientObject;

                return ConvertToArcField(field);
            }
            
            if (obj is IArcFolder)
            {
                Folder folder = ((ClientObjectBase<Folder>)(obj as IArcFolder)).ClientObject;

                return ConvertToArcFolder(folder);
            }

            if (obj is IArcGroup)
            {
                Group group = ((ClientObjectBase<Group>)(obj as IArcGroup)).ClientObject;
                
                return ConvertToArcGroup(group);
            }
            if (obj is IArcFile)
            {
                var file = ((ClientObjectBase<File>) (obj as IArcFile)).ClientObject;
                
                return ConvertToArcFile(file);
            }
            if (obj is IArcFileVersion)
            {
                var version = ((ClientObjectBase<FileVersion>) (obj as IArcFileVersion)).ClientObject;
                
                return ConvertToArcFileVersion(version);
            }
            if (obj is IArcRoleDefinition)
            {
                // Role definitions are the one branch that is not reduced to a bare client object.
                // The concrete ArcWebRoleDefinitionWithClientObject is passed whole, because its
                // converter reads ids, name and order from the wrapper as well as fields from its
                // ClientObject.
                var roleDefinition = obj as ArcWebRoleDefinitionWithClientObject;

                return ConvertToArcWebRoleDefinition(roleDefinition);
            }
            if (obj is IArcUser)
            {
                var user = ((ClientObjectBase<User>) (obj as IArcUser)).ClientObject;

                return ConvertToArcUser(user);
            }
            
            if (obj is IArcContentType)
            {
                var contentType = ((ClientObjectBase<ContentType>)(obj as IArcContentType)).ClientObject;

                return ConvertToArcContentType(contentType);
            }

            if (obj is IArcListItem)
            {
                var listItem = ((ClientObjectBase<ListItem>) (obj as IArcListItem)).ClientObject;
                
                return ConvertToArcListItem(listItem);
            }

            if (obj is IArcView)
            {
                View view = ((ClientObjectBase<View>)(obj as IArcView)).ClientObject;
                
                return ConvertToArcView(view);
            }
            
            if (obj is IArcFieldLink)
            {
                FieldLink fieldLink = ((ClientObjectBase<FieldLink>) (obj as IArcFieldLink)).ClientObject;
                
                return ConvertToArcFieldLink(fieldLink);
            }

            // Reached when obj is null, since is is false for null, or when it implements none of
            // the interfaces tested above.
            return null;
        }

        /// <summary>
        /// Copies a web's settings into an ArcWeb. When localServer is true, properties such as
        /// DisableFlows, NoCrawl, LastItemUserModifiedDate and the decoded resource and
        /// server-relative paths are never touched on the client web and get false, empty or
        /// DateTime.MinValue instead. CurrentUser, Navigation, SiteUserInfoList and RootFolder are
        /// dereferenced without any check, so they must be loaded or the initializer throws before
        /// any group or parent id is set.
        /// </summary>
        private ArcWeb ConvertToArcWeb(Web web)
        {
            // The flag is read fresh on each call rather than kept in a field, so the class holds
            // no state of its own and a single instance can serve any number of conversions.
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            var arcWeb = new ArcWeb()
            {
                HasUniqueRoleAssignments = web.HasUniqueRoleAssignments,
                SupportedUILanguageIds =
                    web.SupportedUILanguageIds.Enum_ToStr<int>(";"),
                AlternateCssUrl = web.AlternateCssUrl,
                DocumentLibraryCalloutOfficeWebAppPreviewersDisabled =
                    web.DocumentLibraryCalloutOfficeWebAppPreviewersDisabled,
                EnableMinimalDownload = web.EnableMinimalDownload,
                Id = web.Id,
                IsMultilingual = web.IsMultilingual,
                Language = web.Language,
                LastItemModifiedDate = web.LastItemModifiedDate,
                LastItemUserModifiedDate = localServer ? DateTime.MinValue : web.LastItemUserModifiedDate,
                MasterUrl = web.MasterUrl,
                DisableFlows = localServer ? false : web.DisableFlows,
                DisableAppViews = localServer ? false : web.DisableAppViews,
                DesignPackageId = localServer ? Guid.Empty : web.DesignPackageId,
                DesignerDownloadUrlForCurrentUser = web.DesignerDownloadUrlForCurrentUser,
                CommentsOnSitePagesDisabled = localServer ? false : web.CommentsOnSitePagesDisabled,
                Configuration = web.Configuration,
                ContainsConfidentialInfo = web.ContainsConfidentialInfo,
                Created = web.Created,
                CurrentUserId = web.CurrentUser.Id,
                CustomMasterUrl = web.CustomMasterUrl,
                Description = web.Description,
                MembersCanShare = web.MembersCanShare,
                NavigationUseShared = web.Navigation.UseShared,
                NoCrawl = localServer ? false : web.NoCrawl,
                NotificationsInOneDriveForBusinessEnabled =
                    localServer ? false : web.NotificationsInOneDriveForBusinessEnabled,
                SyndicationEnabled = web.SyndicationEnabled,
                TenantTagPolicyEnabled = localServer ? false : web.TenantTagPolicyEnabled,
                ThemedCssFolderUrl = localServer ? "" : web.ThemedCssFolderUrl,
                ThirdPartyMdmEnabled = web.ThirdPartyMdmEnabled,
                SiteUserInfoListId = web.SiteUserInfoList.Id,
                Title = web.Title,
                TreeViewEnabled = web.TreeViewEnabled,
                UIVersion = web.UIVersion,
                UIVersionConfigurationEnabled = web.UIVersionConfigurationEnabled,
                Url = web.Url,
                WebTemplate = web.WebTemplate,
                SiteLogoUrl = web.SiteLogoUrl,
                SiteLogoDescription = localServer ? string.Empty : web.SiteLogoDescription,
                NotificationsInSharePointEnabled = localServer ? false : web.NotificationsInSharePointEnabled,
                OverwriteTranslationsOnChange = web.OverwriteTranslationsOnChange,
                DecodedResourcePath = localServer ? string.Empty : web.ResourcePath.DecodedUrl,
                PreviewFeaturesEnabled = localServer ? false : web.PreviewFeaturesEnabled,
                QuickLaunchEnabled = web.QuickLaunchEnabled,
                RecycleBinEnabled = web.RecycleBinEnabled,
                RequestAccessEmail = web.RequestAccessEmail,
                RootFolderId = web.RootFolder.UniqueId,
                SaveSiteAsTemplateEnabled = web.SaveSiteAsTemplateEnabled,
                DecodedServerRelativePath = localServer ? string.Empty : web.ServerRelativePath.DecodedUrl,
                ServerRelativeUrl = web.ServerRelativeUrl,
                ShowUrlStructureForCurrentUser = web.ShowUrlStructureForCurrentUser,
                AppInstanceId = web.AppInstanceId,
                AllowCreateDeclarativeWorkflowForCurrentUser = web.AllowCreateDeclarativeWorkflowForCurrentUser,
                AllowDesignerForCurrentUser = web.AllowDesignerForCurrentUser,
                AllowAutomaticASPXPageIndexing = localServer ? false : web.AllowAutomaticASPXPageIndexing,
                AllowRevertFromTemplateForCurrentUser = web.AllowRevertFromTemplateForCurrentUser,
                AllowRssFeeds = web.AllowRssFeeds,
                AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser =
                    web.AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser,
                AllowSavePublishDeclarativeWorkflowForCurrentUser =
                    web.AllowSavePublishDeclarativeWorkflowForCurrentUser,
                AllowMasterPageEditingForCurrentUser = web.AllowMasterPageEditingForCurrentUser,
                HorizontalQuickLaunch = localServer ? false : web.HorizontalQuickLaunch
            };

            // Each of the three associated groups is optional. Its id is set only when
            // IsPropertyValid accepts the group, and the read is also wrapped in TrySetAction. A
            // group whose server state is unknown (ServerObjectIsNull null), which IsPropertyValid
            // still accepts, but whose Id read throws therefore leaves that ArcWeb id at its
            // default instead of failing the whole web.
            if (IsPropertyValid(web.AssociatedMemberGroup))
            {
                TrySetAction(() => arcWeb.AssociatedMemberGroupId = web.AssociatedMemberGroup.Id);
            }
            
            if (IsPropertyValid(web.AssociatedOwnerGroup))
            {
                TrySetAction(() => arcWeb.AssociatedOwnerGroupId = web.AssociatedOwnerGroup.Id);
            }
            
            if (IsPropertyValid(web.AssociatedVisitorGroup))
            {
                TrySetAction(() => arcWeb.AssociatedVisitorGroupId = web.AssociatedVisitorGroup.Id);
            }
            
            // The parent web is checked with the IsClientObjectValid extension rather than
            // IsPropertyValid; when the check fails, ParentWebId keeps its ArcWeb default.
            if (web.ParentWeb.IsClientObjectValid())
            {
                arcWeb.ParentWebId = web.ParentWeb.Id;
            }

            return arcWeb;
        }

        /// <summary>
        /// Runs action and discards any exception it throws, with nothing logged. Work finished
        /// before the throw stays done. For the single-assignment lambdas above, this means the
        /// target property keeps its previous value when the Id read fails.
        /// </summary>
        private void TrySetAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Decides whether a related client object may be read. A null reference gives false, and a
        /// null ServerObjectIsNull (the server has not reported) gives true. Otherwise the result
        /// is the negation of the flag: a group reported as null on the server has
        /// ServerObjectIsNull true and yields false, while one reported present has false and
        /// yields true.
        /// </summary>
        private bool IsPropertyValid(ClientObject obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj.ServerObjectIsNull == null)
            {
                return true;
            }

            if (obj.ServerObjectIsNull.HasValue)
            {
                //If ServerObjectIsNull is true, it MUST NOT raise PropertyOrFieldNotInitialized exception.  
                return !(bool) obj.ServerObjectIsNull;
            }

            return false;
        }

        /// <summary>
        /// Copies a list into an ArcList. RootFolder, ParentWeb and, when localServer is false,
        /// ImagePath and DefaultViewPath are dereferenced directly, so they must be loaded.
        /// DefaultView is checked instead, and gives Guid.Empty when it is not valid. Enum
        /// properties such as DraftVersionVisibility, BaseType, BrowserFileHandling and
        /// PageRenderType are stored as their int values, so reading them back needs a cast to the
        /// same CSOM enum.
        /// </summary>
        private ArcList ConvertToArcList(List list)
        {
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            // The root folder's content type order is flattened into one ";"-joined string of
            // StringValue ids: two ids A and B give "A;B", and an empty order gives "".
            var arcList = new ArcList()
            {
                ContentTypeOrder = string.Join(";",
                    list.RootFolder.ContentTypeOrder.Select(m => m.StringValue)),
                HasUniqueRoleAssignments = list.HasUniqueRoleAssignments,
                DefaultViewUrl = list.DefaultViewUrl,
                IrmReject = list.IrmReject,
                IrmExpire = list.IrmExpire,
                IrmEnabled = list.IrmEnabled,
                ImageUrl = list.ImageUrl,
                DecodedImagePath = localServer ? string.Empty : list.ImagePath.DecodedUrl,
                Id = list.Id,
                Hidden = list.Hidden,
                HasExternalDataSource = list.HasExternalDataSource,
                ForceCheckout = list.ForceCheckout,
                FileSavePostProcessingEnabled = list.FileSavePostProcessingEnabled,
                ExemptFromBlockDownloadOfNonViewableFiles =
                    localServer ? false : list.ExemptFromBlockDownloadOfNonViewableFiles,
                EntityTypeName = list.EntityTypeName,
                EnableVersioning = list.EnableVersioning,
                EnableModeration = list.EnableModeration,
                EnableMinorVersions = list.EnableMinorVersions,
                EnableFolderCreation = list.EnableFolderCreation,
                EnableAttachments = list.EnableAttachments,
                EnableAssignToEmail = localServer ? false : list.EnableAssignToEmail,
                DraftVersionVisibility = (int) list.DraftVersionVisibility,
                DocumentTemplateUrl = list.DocumentTemplateUrl,
                Direction = list.Direction,
                IsApplicationList = list.IsApplicationList,
                IsCatalog = list.IsCatalog,
                IsPrivate = list.IsPrivate,
                IsSiteAssetsLibrary = list.IsSiteAssetsLibrary,
                ValidationMessage = list.ValidationMessage,
                ValidationFormula = list.ValidationFormula,
                Title = list.Title,
                TemplateFeatureId = list.TemplateFeatureId,
                ServerTemplateCanCreateFolders = list.ServerTemplateCanCreateFolders,
                SchemaXml = list.SchemaXml,
                RootFolderId = list.RootFolder.UniqueId,
                RootFolderName = list.RootFolder.Name,
                ReadSecurity = localServer ? 0 : list.ReadSecurity,
                ParserDisabled = list.ParserDisabled,
                PageRenderType = localServer ? 0 : (int) list.PageRenderType,
                OnQuickLaunch = list.OnQuickLaunch,
                NoCrawl = list.NoCrawl,
                MultipleDataList = list.MultipleDataList,
                MajorWithMinorVersionsLimit = list.MajorWithMinorVersionsLimit,
                MajorVersionLimit = list.MajorVersionLimit,
                ListItemEntityTypeFullName = list.ListItemEntityTypeFullName,
                ListExperienceOptions = localServer ? 0 : (int) list.ListExperienceOptions,
                LastItemUserModifiedDate = localServer ? DateTime.MinValue : list.LastItemUserModifiedDate,
                LastItemModifiedDate = list.LastItemModifiedDate,
                LastItemDeletedDate = list.LastItemDeletedDate,
                ItemCount = list.ItemCount,
                IsSystemList = localServer ? false : list.IsSystemList,
                ParentWebId = list.ParentWeb.Id,
                Description = list.Description,
                WriteSecurity = localServer ? 0 : list.WriteSecurity,
                DecodedDefaultViewPath = localServer ? string.Empty : list.DefaultViewPath.DecodedUrl,
                AllowContentTypes = list.AllowContentTypes,
                AllowDeletion = localServer ? false : list.AllowDeletion,
                BaseTemplate = list.BaseTemplate,
                BrowserFileHandling = (int) list.BrowserFileHandling,
                ContentTypesEnabled = list.ContentTypesEnabled,
                CrawlNonDefaultViews = list.CrawlNonDefaultViews,
                BaseType = (int) list.BaseType,
                DefaultContentApprovalWorkflowId = list.DefaultContentApprovalWorkflowId,
                DefaultDisplayFormUrl = list.DefaultDisplayFormUrl,
                DefaultViewId = list.DefaultView.IsClientObjectValid() ? list.DefaultView.Id : Guid.Empty,
                DefaultEditFormUrl = list.DefaultEditFormUrl,
                DefaultItemOpenUseListSetting = localServer ? false : list.DefaultItemOpenUseListSetting,
                DefaultNewFormUrl = list.DefaultNewFormUrl,
                Created = list.Created,
            };
            
            // DataSource is set only for lists that report one; for other lists arcList.DataSource
            // keeps its ArcList default. The properties are turned into text by the
            // ConvertDataSourceToStr extension.
            if (list.DataSource != null)
            {
                arcList.DataSource = list.DataSource.Properties.ConvertDataSourceToStr();
            }

            return arcList;
        }

        /// <summary>
        /// Hidden, Id, Name and Required are read on every server. DisplayName, ReadOnly and
        /// ShowInDisplayForm are read only when localServer is false. Otherwise they stay at the
        /// ArcFieldLink defaults rather than being given explicit values as in the other
        /// converters.
        /// </summary>
        private ArcFieldLink ConvertToArcFieldLink(FieldLink fieldLink)
        {
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            var arcFieldLink = new ArcFieldLink()
            {
                Hidden = fieldLink.Hidden,
                Id = fieldLink.Id,
                Name = fieldLink.Name,
                Required = fieldLink.Required
            };
            if (!localServer)
            {
                arcFieldLink.DisplayName = fieldLink.DisplayName;
                arcFieldLink.ReadOnly = fieldLink.ReadOnly;
                arcFieldLink.ShowInDisplayForm = fieldLink.ShowInDisplayForm;
            }

            return arcFieldLink;
        }

        /// <summary>
        /// Copies a field definition. NoCrawl, PinnedToFiltersPane, ShowInFiltersPane,
        /// ClientSideComponentProperties, CustomFormatter, DefaultFormula and ClientSideComponentId
        /// become false, 0, empty or Guid.Empty when localServer is true. FieldTypeKind and
        /// ShowInFiltersPane are stored as ints.
        /// </summary>
        private ArcField ConvertToArcField(Field field)
        {
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            var arcField = new ArcField()
            {
                Indexed = field.Indexed,
                InternalName = field.InternalName,
                JSLink = field.JSLink,
                NoCrawl = localServer ? false : field.NoCrawl,
                PinnedToFiltersPane = localServer ? false : field.PinnedToFiltersPane,
                ReadOnlyField = field.ReadOnlyField,
                Required = field.Required,
                SchemaXml = field.SchemaXml,
                Id = field.Id,
                Scope = field.Scope,
                ShowInFiltersPane = localServer ? 0 : (int) field.ShowInFiltersPane,
                Sortable = field.Sortable,
                StaticName = field.StaticName,
                Title = field.Title,
                FieldTypeKind = (int) field.FieldTypeKind,
                TypeAsString = field.TypeAsString,
                TypeDisplayName = field.TypeDisplayName,
                TypeShortDescription = field.TypeShortDescription,
                Sealed = field.Sealed,
                Hidden = field.Hidden,
                Group = field.Group,
                FromBaseType = field.FromBaseType,
                AutoIndexed = field.AutoIndexed,
                CanBeDeleted = field.CanBeDeleted,
                ValidationFormula = field.ValidationFormula,
                ClientSideComponentProperties = localServer ? string.Empty : field.ClientSideComponentProperties,
                CustomFormatter = localServer ? string.Empty : field.CustomFormatter,
                DefaultFormula = localServer ? string.Empty : field.DefaultFormula,
                ClientSideComponentId = localServer ? Guid.Empty : field.ClientSideComponentId,
                Description = field.Description,
                Direction = field.Direction,
                EnforceUniqueValues = field.EnforceUniqueValues,
                EntityPropertyName = field.EntityPropertyName,
                Filterable = field.Filterable,
                DefaultValue = field.DefaultValue,
                ValidationMessage = field.ValidationMessage
            };

            // SchemaXmlWithResourceTokens is copied only when it is non-empty, so a null or ""
            // value leaves the ArcField default as it is instead of overwriting it.
            if (!string.IsNullOrEmpty(field.SchemaXmlWithResourceTokens))
            {
                arcField.SchemaXmlWithResourceTokens = field.SchemaXmlWithResourceTokens;
            }

            return arcField;
        }

        /// <summary>
        /// Copies a folder. ParentFolder is tested with a plain null check rather than
        /// IsClientObjectValid: a null reference gives Guid.Empty, while any non-null parent has
        /// its UniqueId read, so that parent must be loaded. The decoded server-relative path is
        /// empty when localServer is true.
        /// </summary>
        private ArcFolder ConvertToArcFolder(Folder folder)
        {
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            return new ArcFolder()
            {
                TimeLastModified = folder.TimeLastModified,
                TimeCreated = folder.TimeCreated,
                ServerRelativeUrl = folder.ServerRelativeUrl,
                DecodedServerRelativePath = localServer ? string.Empty : folder.ServerRelativePath.DecodedUrl,
                ProgID = folder.ProgID,
                ParentFolderId = folder.ParentFolder == null ? Guid.Empty : folder.ParentFolder.UniqueId,
                Name = folder.Name,
                ItemCount = folder.ItemCount,
                UniqueId = folder.UniqueId,
                Exists = folder.Exists,
                IsWOPIEnabled = folder.IsWOPIEnabled,
                WelcomePage = folder.WelcomePage
            };
        }

        /// <summary>
        /// A direct copy of a site group with no server-dependent fields. PrincipalType is stored
        /// as its int value.
        /// </summary>
        private ArcGroup ConvertToArcGroup(Group group)
        {
            return new ArcGroup()
            {
                AllowMembersEditMembership = group.AllowMembersEditMembership,
                AllowRequestToJoinLeave = group.AllowRequestToJoinLeave,
                AutoAcceptRequestToJoinLeave = group.AutoAcceptRequestToJoinLeave,
                CanCurrentUserEditMembership = group.CanCurrentUserEditMembership,
                CanCurrentUserManageGroup = group.CanCurrentUserManageGroup,
                CanCurrentUserViewMembership = group.CanCurrentUserViewMembership,
                Description = group.Description,
                OnlyAllowMembersViewMembership = group.OnlyAllowMembersViewMembership,
                OwnerTitle = group.OwnerTitle,
                RequestToJoinLeaveEmailSetting = group.RequestToJoinLeaveEmailSetting,
                Id = group.Id,
                IsHiddenInUI = group.IsHiddenInUI,
                LoginName = group.LoginName,
                Title = group.Title,
                PrincipalType = (int) group.PrincipalType,
            };
        }
        /// <summary>
        /// Copies a file. Level, CustomizedPageStatus, CheckOutType and, when localServer is false,
        /// PageRenderType are stored as ints. LinkingUri, PageRenderType and the decoded
        /// server-relative path are replaced by empty or 0 when localServer is true. ListId and
        /// SiteId are taken from the file itself, with no lookup of the list or site.
        /// </summary>
        private ArcFile ConvertToArcFile(File file)
        {
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            return new ArcFile()
            {
                LinkingUrl = file.LinkingUrl,
                LinkingUri = localServer ? string.Empty : file.LinkingUri,
                Level = (int) file.Level,
                Length = file.Length,
                IrmEnabled = file.IrmEnabled,
                Exists = file.Exists,
                ETag = file.ETag,
                ListId = file.ListId,
                CustomizedPageStatus = (int) file.CustomizedPageStatus,
                ContentTag = file.ContentTag,
                MajorVersion = file.MajorVersion,
                MinorVersion = file.MinorVersion,
                Name = file.Name,
                PageRenderType = localServer ? 0 : (int) file.PageRenderType,
                DecodedServerRelativePath = localServer ? string.Empty : file.ServerRelativePath.DecodedUrl,
                SiteId = file.SiteId,
                TimeCreated = file.TimeCreated,
                TimeLastModified = file.TimeLastModified,
                Title = file.Title,
                UIVersion = file.UIVersion,
                UIVersionLabel = file.UIVersionLabel,
                UniqueId = file.UniqueId,
                CheckOutType = (int) file.CheckOutType,
                CheckInComment = file.CheckInComment
            };
        }

        /// <summary>
        /// Copies a file version. The plain properties are set first, in the initializer, so if
        /// reading CreatedBy fails afterwards the record still carries them and only CreatedById
        /// stays at its default.
        /// </summary>
        private ArcFileVersion ConvertToArcFileVersion(FileVersion fileVersion)
        {
            ArcFileVersion arcVersion = new ArcFileVersion()
            {
                CheckInComment = fileVersion.CheckInComment,
                Created = fileVersion.Created,
                ID = fileVersion.ID,
                IsCurrentVersion = fileVersion.IsCurrentVersion,
                Length = fileVersion.Length,
                Size = fileVersion.Size,
                Url = fileVersion.Url,
                VersionLabel = fileVersion.VersionLabel
            };

            // CreatedBy is a related user object, and reading its Id may throw. Unlike
            // TrySetAction, this failure is logged as a warning that names the version's Url, its
            // VersionLabel and the exception message, and the conversion then continues.
            try
            {
                arcVersion.CreatedById = fileVersion.CreatedBy.Id;
            }
            catch (Exception expection)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("cant set file [{0}] version [{1}]'s create by. {2}  ex",
                fileVersion.Url,  fileVersion.VersionLabel, expection.Message));
            }

            return arcVersion;
        }

        /// <summary>
        /// Builds the role definition record from both layers. Description and Hidden come from the
        /// wrapped ClientObject, while Id, WebId, WebPId, Name, Order and RoleTypeKind come from
        /// the wrapper itself, with Order stored as RoleOrder. ClientObject is dereferenced
        /// directly, so the wrapper must carry one.
        /// </summary>
        private ArcWebRoleDefinition ConvertToArcWebRoleDefinition(ArcWebRoleDefinitionWithClientObject roleDefinition)
        {
            return new ArcWebRoleDefinition()
            {
                Description = roleDefinition.ClientObject.Description,
                Hidden = roleDefinition.ClientObject.Hidden,
                Id = roleDefinition.Id,
                WebId = roleDefinition.WebId,
                WebPId = roleDefinition.WebPId,
                Name = roleDefinition.Name,
                RoleOrder = roleDefinition.Order,
                RoleTypeKind = roleDefinition.RoleTypeKind,
            };
        }
        
        /// <summary>
        /// A direct copy of a user's identity and flags, with no server-dependent fields;
        /// PrincipalType is stored as its int value.
        /// </summary>
        private ArcUser ConvertToArcUser(User user)
        {
            return new ArcUser()
            {
                Email = user.Email,
                IsShareByEmailGuestUser = user.IsShareByEmailGuestUser,
                IsSiteAdmin = user.IsSiteAdmin,
                Id = user.Id,
                IsHiddenInUI = user.IsHiddenInUI,
                LoginName = user.LoginName,
                Title = user.Title,
                PrincipalType = (int) user.PrincipalType,
            };
        }
        
        /// <summary>
        /// Copies a content type and stores both its own id and its parent's id as StringValue
        /// text. Parent is dereferenced without a validity check, so it and its Id must be loaded
        /// before Convert is called.
        /// </summary>
        private ArcContentType ConvertToArcContentType(ContentType contentType)
        {
            return new ArcContentType()
            {
                ParentContentTypeId = contentType.Parent.Id.StringValue,
                Sealed = contentType.Sealed,
                Scope = contentType.Scope,
                SchemaXmlWithResourceTokens = contentType.SchemaXmlWithResourceTokens,
                SchemaXml = contentType.SchemaXml,
                ReadOnly = contentType.ReadOnly,
                NewFormUrl = contentType.NewFormUrl,
                NewFormTemplateName = contentType.NewFormTemplateName,
                Name = contentType.Name,
                MobileNewFormUrl = contentType.MobileNewFormUrl,
                MobileEditFormUrl = contentType.MobileEditFormUrl,
                MobileDisplayFormUrl = contentType.MobileDisplayFormUrl,
                JSLink = contentType.JSLink,
                StringId = contentType.StringId,
                ContentTypeId = contentType.Id.StringValue,
                Group = contentType.Group,
                EditFormUrl = contentType.EditFormUrl,
                EditFormTemplateName = contentType.EditFormTemplateName,
                DocumentTemplateUrl = contentType.DocumentTemplateUrl,
                DocumentTemplate = contentType.DocumentTemplate,
                DisplayFormUrl = contentType.DisplayFormUrl,
                DisplayFormTemplateName = contentType.DisplayFormTemplateName,
                Description = contentType.Description,
                Hidden = contentType.Hidden
            };
        }

        /// <summary>
        /// Copies a list item. File and Folder are each checked with IsClientObjectValid and give
        /// Guid.Empty when not valid, so either one may be absent without failing the conversion.
        /// ParentList is read unchecked. The comment and embed properties become false, 0 or empty
        /// when localServer is true.
        /// </summary>
        private ArcListItem ConvertToArcListItem(ListItem listItem)
        {
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            var arcListItem = new ArcListItem()
            {
                CommentsDisabled = localServer ? false : listItem.CommentsDisabled,
                CommentsDisabledScope = localServer ? 0 : (int) listItem.CommentsDisabledScope,
                DisplayName = listItem.DisplayName,
                FileId = listItem.File.IsClientObjectValid() ? listItem.File.UniqueId : Guid.Empty, 
                FileSystemObjectType = (int) listItem.FileSystemObjectType,
                FolderId = listItem.Folder.IsClientObjectValid() ? listItem.Folder.UniqueId : Guid.Empty,
                Id = listItem.Id,
                ParentListId = listItem.ParentList.Id,
                ServerRedirectedEmbedUri = localServer ? string.Empty : listItem.ServerRedirectedEmbedUri,
                ServerRedirectedEmbedUrl = localServer ? string.Empty : listItem.ServerRedirectedEmbedUrl,
                Client_Title = listItem.Client_Title,
                HasUniqueRoleAssignments = listItem.HasUniqueRoleAssignments
            };

            // ContentTypeId is filled only when localServer is false and the content type is
            // valid; otherwise it keeps the ArcListItem default. The id is stored with ToString(),
            // whereas ConvertToArcContentType uses StringValue.
            if (!localServer && listItem.ContentType.IsClientObjectValid())
            {
                arcListItem.ContentTypeId = listItem.ContentType.Id.ToString();
            }

            return arcListItem;
        }

        /// <summary>
        /// Copies a view. ViewFields is read for SchemaXml and Count without a check, so it must be
        /// loaded. ContentTypeId is stored with ToString(), and PageRenderType, TabularView and the
        /// decoded path take 0, false or empty when localServer is true.
        /// </summary>
        private ArcView ConvertToArcView(View view)
        {
            var localServer = CloudConfig.Instance.SharePointLocalServer;
            var arcView = new ArcView()
            {
                OrderedView = view.OrderedView,
                Paged = view.Paged,
                PageRenderType = localServer ? 0 : (int) view.PageRenderType,
                PersonalView = view.PersonalView,
                ViewProjectedFields = view.ViewProjectedFields,
                ViewQuery = view.ViewQuery,
                ReadOnlyView = view.ReadOnlyView,
                RequiresClientIntegration = view.RequiresClientIntegration,
                RowLimit = view.RowLimit,
                ModerationType = view.ModerationType,
                Scope = (int) view.Scope,
                ServerRelativeUrl = view.ServerRelativeUrl,
                StyleId = view.StyleId,
                TabularView = localServer ? false : view.TabularView,
                Threaded = view.Threaded,
                Title = view.Title,
                Toolbar = view.Toolbar,
                ToolbarTemplateName = view.ToolbarTemplateName,
                ViewType = view.ViewType,
                ViewData = view.ViewData,
                DecodedServerRelativePath = localServer ? string.Empty : view.ServerRelativePath.DecodedUrl,
                ViewFieldsSchemaXml = view.ViewFields.SchemaXml,
                MobileView = view.MobileView,
                Method = view.Method,
                Aggregations = view.Aggregations,
                AggregationsStatus = view.AggregationsStatus,
                BaseViewId = view.BaseViewId,
                ContentTypeId = view.ContentTypeId.ToString(),
                DefaultView = view.DefaultView,
                MobileDefaultView = view.MobileDefaultView,
                EditorModified = view.EditorModified,
                Formats = view.Formats,
                DefaultViewForContentType = view.DefaultViewForContentType,
                HtmlSchemaXml = view.HtmlSchemaXml,
                Id = view.Id,
                ImageUrl = view.ImageUrl,
                IncludeRootFolder = view.IncludeRootFolder,
                ViewJoins = view.ViewJoins,
                JSLink = view.JSLink,
                ListViewXml = view.ListViewXml,
                Hidden = view.Hidden
            };

            // The field list text is built only when the view has at least one field. A view with
            // zero fields leaves ArcView.ViewFields at its default, and GetViewFieldsStr is not
            // called.
            if (view.ViewFields.Count > 0)
            {
                arcView.ViewFields = view.ViewFields.GetViewFieldsStr();
            }

            return arcView;
        }
    }
}
