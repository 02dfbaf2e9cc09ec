/*
 * Fixed sets of property expressions for the SharePoint client object model, one array per kind of
 * client object. Each lambda names a property to retrieve, and an Include inside a collection
 * expression names the properties read for every member of that collection. The static constructor
 * fills every array through InitProperties, and each later call replaces all arrays with new
 * instances, so code holding an earlier array keeps its old contents. Several arrays come in pairs
 * where the shorter one is a subset of the longer: the _ForTree sets, and the expression_ sets for
 * fields, content types and views.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Linq.Expressions;

namespace EvroZa.Network
{
    /// <summary>
    /// The properties the network services load for each client object, named after what is read from it afterwards.
    /// </summary>
    public static class LoadQueryExpression
    {
        public static Expression<Func<Web, object>>[] WebProperties_ForTree;
        public static Expression<Func<Web, object>>[] ListProperties_ForTree;
        public static Expression<Func<Web, object>>[] SubWebProperties_ForTree;
        public static Expression<Func<Web, object>>[] WebProperties;
        public static Expression<Func<Web, object>>[] ListProperties;
        public static Expression<Func<Web, object>>[] SubWebProperties;
        public static Expression<Func<Web, object>>[] RoleAssignmentsProperties;
        public static Expression<Func<Web, object>>[] expression_web_restore;
        public static Expression<Func<List, object>>[] expression_List;
        public static Expression<Func<Field, object>>[] FieldProperties;
        public static Expression<Func<Field, object>>[] expression_Field;
        public static Expression<Func<ContentType, object>>[] ContentTypeProperties;
        public static Expression<Func<ContentType, object>>[] expression_ContentType;
        public static Expression<Func<FieldLink, object>>[] expression_FieldLink;
        public static Expression<Func<View, object>>[] ViewProperties;
        public static Expression<Func<View, object>>[] expression_View;
        public static Expression<Func<Folder, object>>[] expression_Web_Folder;
        public static Expression<Func<Folder, object>>[] expression_Folder;
        public static Expression<Func<Group, object>>[] GroupProperties;
        public static Expression<Func<User, object>>[] UserProperties;
        public static Expression<Func<RoleDefinition, object>>[] RoleDefinitionProperties;
        public static Expression<Func<ListItem, object>>[] expression_listItemForFileBaseInfo;
        public static Expression<Func<ListItem, object>>[] expression_listItemForFile;

        /// <summary>
        /// Runs before any field is first read, so the arrays are filled even if InitProperties is
        /// never called directly.
        /// </summary>
        static LoadQueryExpression()
        {
            InitProperties();
        }

        /// <summary>
        /// Builds the expressions (called before each job).
        /// </summary>
        public static void InitProperties()
        {
            // Properties for showing webs as a tree: identity, urls, description, creation time,
            // template and parent web. Each of them is also in WebProperties.
            WebProperties_ForTree = new Expression<Func<Web, object>>[]
            {
                w => w.Id, w => w.Title, w => w.Url, w => w.ServerRelativeUrl, w => w.Description, w => w.Created,
                w => w.WebTemplate, w => w.ParentWeb
            };
            // The full web set adds language, version and change-token data, permission
            // inheritance, and the web's current user, user list, root folder, navigation and
            // associated groups.
            WebProperties = new Expression<Func<Web, object>>[]
            {
                w => w.Id, w => w.Title, w => w.Url, w => w.ServerRelativeUrl, w => w.Description, w => w.Created,
                w => w.Language, w => w.Configuration, w => w.UIVersion, w => w.WebTemplate, w => w.LastItemModifiedDate,
                w => w.HasUniqueRoleAssignments, w => w.SupportedUILanguageIds, w => w.ResourcePath, w => w.ServerRelativePath,
                w => w.CurrentChangeToken, w => w.CurrentUser, w => w.SiteUserInfoList, w => w.RootFolder, w => w.Navigation,
                w => w.AssociatedMemberGroup, w => w.AssociatedOwnerGroup, w => w.AssociatedVisitorGroup, w => w.ParentWeb
            };
            // Loads the web's Lists collection; Include limits each list to the eight properties
            // named, the same ones ListProperties starts with.
            ListProperties_ForTree = new Expression<Func<Web, object>>[]
            {
                w => w.Lists.Include(l => l.Id, l => l.Title, l => l.BaseTemplate, l => l.ParentWebUrl, l => l.ParentWeb, l => l.RootFolder,
                    l => l.Created, l => l.Description)
            };
            ListProperties = new Expression<Func<Web, object>>[]
            {
                w => w.Lists.Include(l => l.Id, l => l.Title, l => l.BaseTemplate, l => l.ParentWebUrl, l => l.ParentWeb, l => l.RootFolder,
                    l => l.Created, l => l.Description, l => l.DefaultView, l => l.DataSource, l => l.ImagePath, l => l.DefaultViewPath,
                    l => l.Hidden, l => l.EnableVersioning, l => l.EnableMinorVersions, l => l.EnableAttachments, l => l.ItemCount,
                    l => l.HasUniqueRoleAssignments)
            };
            // Sub-webs shown in the tree need only identity, urls and parent; SubWebProperties
            // adds description, creation time and template.
            SubWebProperties_ForTree = new Expression<Func<Web, object>>[]
            {
                w => w.Webs.Include(s => s.Id, s => s.Title, s => s.Url, s => s.ServerRelativeUrl, s => s.ParentWeb)
            };
            SubWebProperties = new Expression<Func<Web, object>>[]
            {
                w => w.Webs.Include(s => s.Id, s => s.Title, s => s.Url, s => s.ServerRelativeUrl, s => s.Description, s => s.Created,
                    s => s.WebTemplate, s => s.ParentWeb)
            };
            // Each role assignment is read with its principal id and member.
            RoleAssignmentsProperties = new Expression<Func<Web, object>>[]
            {
                w => w.RoleAssignments.Include(r => r.PrincipalId, r => r.Member)
            };
            // Unlike the sets above, this one loads whole collections of the web, such as fields,
            // content types, lists and list templates, with no Include to narrow their members.
            expression_web_restore = new Expression<Func<Web, object>>[]
            {
                w => w.Id, w => w.Title, w => w.Url, w => w.ServerRelativeUrl, w => w.Fields, w => w.AvailableFields,
                w => w.ContentTypes, w => w.AvailableContentTypes, w => w.Lists, w => w.ListTemplates
            };
            // A single list with its fields, views and content types collections, plus its
            // versioning, attachment, folder and content type switches.
            expression_List = new Expression<Func<List, object>>[]
            {
                l => l.Id, l => l.Title, l => l.BaseTemplate, l => l.ParentWebUrl, l => l.RootFolder, l => l.Fields, l => l.Views,
                l => l.ContentTypes, l => l.DefaultView, l => l.Description, l => l.Hidden, l => l.EnableVersioning,
                l => l.EnableMinorVersions, l => l.EnableAttachments, l => l.EnableFolderCreation, l => l.ContentTypesEnabled
            };
            // Field definitions with schema XML and flags such as hidden, required, read-only,
            // indexed and sealed.
            FieldProperties = new Expression<Func<Field, object>>[]
            {
                f => f.Id, f => f.InternalName, f => f.Title, f => f.StaticName, f => f.FieldTypeKind, f => f.TypeAsString,
                f => f.SchemaXml, f => f.Hidden, f => f.Group, f => f.Required, f => f.ReadOnlyField, f => f.Indexed,
                f => f.Description, f => f.DefaultValue, f => f.Sealed, f => f.CanBeDeleted, f => f.Scope, f => f.FromBaseType
            };
            expression_Field = new Expression<Func<Field, object>>[]
            {
                f => f.Id, f => f.InternalName, f => f.Title, f => f.StaticName, f => f.FieldTypeKind, f => f.TypeAsString,
                f => f.SchemaXml, f => f.Sealed, f => f.Hidden
            };
            // Content types with their parent, field links and schema XML; expression_ContentType
            // keeps only id, name, parent, field links and two flags.
            ContentTypeProperties = new Expression<Func<ContentType, object>>[]
            {
                c => c.Id, c => c.Name, c => c.Parent, c => c.FieldLinks, c => c.Sealed, c => c.Scope, c => c.SchemaXml,
                c => c.ReadOnly, c => c.StringId, c => c.Group, c => c.Description, c => c.Hidden, c => c.DocumentTemplate
            };
            expression_ContentType = new Expression<Func<ContentType, object>>[]
            {
                c => c.Id, c => c.Name, c => c.Parent, c => c.FieldLinks, c => c.Sealed, c => c.ReadOnly
            };
            // Field links of a content type: id, name, and the hidden and required flags.
            expression_FieldLink = new Expression<Func<FieldLink, object>>[]
            {
                l => l.Id, l => l.Name, l => l.Hidden, l => l.Required
            };
            ViewProperties = new Expression<Func<View, object>>[]
            {
                v => v.Id, v => v.Title, v => v.ViewFields, v => v.ViewQuery, v => v.RowLimit, v => v.Paged, v => v.DefaultView,
                v => v.PersonalView, v => v.ViewType, v => v.ServerRelativeUrl, v => v.Hidden
            };
            expression_View = new Expression<Func<View, object>>[]
            {
                v => v.Id, v => v.Title, v => v.ViewFields, v => v.DefaultView
            };
            // Folder details including parent folder, item count and existence; expression_Folder
            // reads only names, urls and the folder's list item fields.
            expression_Web_Folder = new Expression<Func<Folder, object>>[]
            {
                f => f.Name, f => f.UniqueId, f => f.ServerRelativeUrl, f => f.ServerRelativePath, f => f.TimeCreated,
                f => f.TimeLastModified, f => f.ProgID, f => f.ParentFolder, f => f.ItemCount, f => f.Exists, f => f.WelcomePage
            };
            expression_Folder = new Expression<Func<Folder, object>>[]
            {
                f => f.Name, f => f.UniqueId, f => f.ServerRelativeUrl, f => f.ListItemAllFields
            };
            // Groups, users and role definitions each get their identity, descriptive text, and
            // visibility or type properties.
            GroupProperties = new Expression<Func<Group, object>>[]
            {
                g => g.Id, g => g.Title, g => g.Description, g => g.LoginName, g => g.IsHiddenInUI, g => g.PrincipalType, g => g.OwnerTitle
            };
            UserProperties = new Expression<Func<User, object>>[]
            {
                u => u.Id, u => u.Title, u => u.Email, u => u.LoginName, u => u.IsHiddenInUI, u => u.IsSiteAdmin, u => u.PrincipalType
            };
            RoleDefinitionProperties = new Expression<Func<RoleDefinition, object>>[]
            {
                r => r.Id, r => r.Name, r => r.Order, r => r.RoleTypeKind, r => r.Description, r => r.Hidden
            };
            // Both item sets load the file and its Versions through a nested path; the base-info
            // set adds the parent list, and the other adds the item's field values.
            expression_listItemForFileBaseInfo = new Expression<Func<ListItem, object>>[]
            {
                i => i.Id, i => i.File, i => i.File.Versions, i => i.ParentList
            };
            expression_listItemForFile = new Expression<Func<ListItem, object>>[]
            {
                i => i.Id, i => i.File, i => i.File.Versions, i => i.FieldValues
            };
        }

        /// <summary>
        /// Item properties for a page of the list's items: fields, and file, folder or attachments, whichever the item has.
        /// </summary>
        public static Expression<Func<ListItem, object>>[] GetListItemProperties(List list)
        {
            // A new array is built on every call, so no shared array can be changed through it.
            // All ten properties, including File, Folder and AttachmentFiles, are named for every
            // item.
            return new Expression<Func<ListItem, object>>[]
            {
                i => i.Id, i => i.DisplayName, i => i.FileSystemObjectType, i => i.ContentType, i => i.FieldValues,
                i => i.HasUniqueRoleAssignments, i => i.File, i => i.Folder, i => i.AttachmentFiles, i => i.ParentList
            };
        }
    }
}
