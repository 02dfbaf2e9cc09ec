/*
 * Reads SharePoint site and web metadata for backup through the client object model and turns each
 * result into Arc model objects using the shared DataConvertToArc converter. It extends the tree
 * loader, swapping in the fuller backup property sets so that inherited loading reads more fields
 * per web, list and sub web. Most per-web loaders first check whether the collection on the web's
 * client object is already loaded and convert it directly. Otherwise they run one query through
 * the context pool and convert what comes back. The LoadLists override skips that check and always
 * queries the service.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using EvroZa.Network.Utils;
using EvroZa.Service;
using EvroZa.Util;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace EvroZa.Network
{
    internal partial class DefaultArcWebServiceForBackup : DefaultArcWebServiceForTree, IArcWebServiceForClientData, IArcWebServiceForMetaData
    {
        #region Constructors

        /// <summary>
        /// The base constructor stores rootUrl as RootUrl and assigns the factory converter.
        /// </summary>
        public DefaultArcWebServiceForBackup(UriEx rootUrl)
            : base(rootUrl) { }

        #endregion

        #region Properties

        /// <summary>
        /// The base constructor assigns DataConvertToArc through this virtual setter, so the
        /// factory converter ends up in this override's backing field and later reads see it.
        /// </summary>
        public override IDataConvertToArc DataConvertToArc { get; set; }

        /// <summary>
        /// These three overrides replace the tree-sized expression sets with the backup ones. Every
        /// base method that reads WebProperties, ListProperties or SubWebProperties therefore loads
        /// the wider set when it runs on this class.
        /// </summary>
        protected override Expression<Func<Web, object>>[] ListProperties
        {
            get { return LoadQueryExpression.ListProperties; }
        }

        protected override Expression<Func<Web, object>>[] SubWebProperties
        {
            get { return LoadQueryExpression.SubWebProperties; }
        }

        protected override Expression<Func<Web, object>>[] WebProperties
        {
            get { return LoadQueryExpression.WebProperties; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Requests only the site Id and CurrentChangeToken in a single round trip, and the pool is
        /// looked up by the site url instead of RootUrl. The result stays null if the callback
        /// never assigns it.
        /// </summary>
        public IArcSite LoadSite(UriEx site)
        {
            IArcSite arcSite = null;
            // load arc site
            SharePointContextPool.GetInstance(site).ExecuteQuery(
                site,
                (context) =>
                {
                    // do load
                    context.Load(context.Site, s => s.Id, s => s.CurrentChangeToken);
                    // Both properties must be fetched before conversion reads them, so the round
                    // trip has to come first.
                    context.ExecuteQuery();

                    arcSite = this.DataConvertToArc.Convert(context.Site);
                },
                "Load site [{0}] ",
                site);

            return arcSite;
        }

        /// <summary>
        /// Returns the web's role assignments, either from the copy already held on its client
        /// object or from a fresh query against parentWeb.Url.
        /// </summary>
        public IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcRoleAssignments> roleAssignments = null;
            // has copied before
            if (web.ClientObject.RoleAssignments.IsCollectionValid())
            {
                roleAssignments = this.DataConvertToArc.Convert(web.ClientObject.RoleAssignments);
            }
            // need load from service
            else
            {
                // The pool instance is picked by RootUrl, while the query itself targets the web
                // at parentWeb.Url.
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        context.Load(context.Web, LoadQueryExpression.RoleAssignmentsProperties);
                        context.ExecuteQuery();

                        // convert to copy
                        roleAssignments = this.DataConvertToArc.Convert(context.Web.RoleAssignments);
                    },
                    "Load web [{0}] role assignments",
                    parentWeb.Url);
            }
            return roleAssignments;
        }

        /// <summary>
        /// Unlike the base version, this one never reuses lists held on the client object. It
        /// always queries url, and it ignores parentWeb and selectType.
        /// </summary>
        public override IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            IEnumerable<IArcList> copies = null;
            // need load from service
            SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                url,
                (context) =>
                {
                    // do load
                    context.Load(context.Web,
                         ListProperties);
                    context.ExecuteQuery();

                    // convert to copy
                    copies = this.DataConvertToArc.Convert(context.Web.Lists);
                },
                "Load web [{0}] lists",
                url);

            return copies;
        }

        /// <summary>
        /// AvailableContentTypes covers the content types usable on this web, including those
        /// inherited from parent webs. LoadWebContentTypes covers only the ones defined on the web
        /// itself.
        /// </summary>
        public IEnumerable<IArcContentType> LoadWebAvailableContentTypes(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcContentType> contentTypes = null;
            // has copied before
            if (web.ClientObject.AvailableContentTypes.IsCollectionValid())
            {
                contentTypes = this.DataConvertToArc.Convert(web.ClientObject.AvailableContentTypes);
            }
            // need load from service
            else
            {
                // LoadQuery with Include fetches only the listed content type properties per item
                // and returns a separate enumerable that ExecuteQuery fills.
                // context.Web.AvailableContentTypes itself is not marked as loaded.
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        var list = context.LoadQuery(
                            context.Web.AvailableContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
                        context.ExecuteQuery();

                        // convert to object
                        contentTypes = this.DataConvertToArc.Convert(list);
                    },
                    "Load web [{0}] available content type",
                    parentWeb.Url);
            }
            return contentTypes;
        }

        /// <summary>
        /// Follows the same cache-then-query pattern for the content types defined directly on this
        /// web.
        /// </summary>
        public IEnumerable<IArcContentType> LoadWebContentTypes(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcContentType> arcContentTypes = null;
            // has copied before
            if (web.ClientObject.ContentTypes.IsCollectionValid())
            {
                arcContentTypes = this.DataConvertToArc.Convert(web.ClientObject.ContentTypes);
            }
            // need load from service
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        var result = context.LoadQuery(
                            context.Web.ContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
                        context.ExecuteQuery();

                        // convert to copy
                        arcContentTypes = this.DataConvertToArc.Convert(result);
                    },
                    "Load web [{0}] content type",
                    parentWeb.Url);
            }
            return arcContentTypes;
        }

        /// <summary>
        /// Follows the same cache-then-query pattern for the web's fields, limited to
        /// FieldProperties when queried.
        /// </summary>
        public IEnumerable<IArcField> LoadWebFields(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcField> arcFields = null;
            // has copied before
            if (web.ClientObject.Fields.IsCollectionValid())
            {
                arcFields = this.DataConvertToArc.Convert(web.ClientObject.Fields);
            }
            // need load from service
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        var result = context.LoadQuery(
                            context.Web.Fields.Include(LoadQueryExpression.FieldProperties));
                        context.ExecuteQuery();

                        // convert to copy
                        arcFields = this.DataConvertToArc.Convert(result);
                    },
                    "Load web [{0}] Fields",
                    parentWeb.Url);
            }
            return arcFields;
        }

        /// <summary>
        /// Follows the same cache-then-query pattern for the web's folders, using the folder
        /// expression set when queried.
        /// </summary>
        public IEnumerable<IArcFolder> LoadWebFolders(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcFolder> arcFolders = null;
            // has copied before
            if (web.ClientObject.Folders.IsCollectionValid())
            {
                arcFolders = this.DataConvertToArc.Convert(web.ClientObject.Folders);
            }
            // need load from service
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        var result = context.LoadQuery(
                            context.Web.Folders.Include(LoadQueryExpression.expression_Web_Folder));
                        context.ExecuteQuery();

                        // convert to copy
                        arcFolders = this.DataConvertToArc.Convert(result);
                    },
                    "Load web [{0}] Folders",
                    parentWeb.Url);
            }
            return arcFolders;
        }

        /// <summary>
        /// SiteGroups are the groups of the whole site collection, so every web in one collection
        /// yields the same set.
        /// </summary>
        public IEnumerable<IArcGroup> LoadWebGroups(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcGroup> arcGroups = null;
            // has copied before
            if (web.ClientObject.SiteGroups.IsCollectionValid())
            {
                arcGroups = this.DataConvertToArc.Convert(web.ClientObject.SiteGroups);
            }
            // need load from service
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        var result = context.LoadQuery(
                            context.Web.SiteGroups.Include(LoadQueryExpression.GroupProperties));
                        context.ExecuteQuery();

                        // convert to copy
                        arcGroups = this.DataConvertToArc.Convert(result);
                    },
                    "Load web [{0}] Groups",
                    parentWeb.Url);
            }
            return arcGroups;
        }

        /// <summary>
        /// The owning web is passed to the converter in both branches, so each role definition is
        /// tied to the web it was read from.
        /// </summary>
        public IEnumerable<IArcWebRoleDefinition> LoadWebRoleDefinitions(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcWebRoleDefinition> arcRoleDefinitions = null;
            // has copied before
            if (web.ClientObject.RoleDefinitions.IsCollectionValid())
            {
                arcRoleDefinitions = this.DataConvertToArc.Convert(web, web.ClientObject.RoleDefinitions);
            }
            // need load from service
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        var result = context.LoadQuery(
                            context.Web.RoleDefinitions.Include(LoadQueryExpression.RoleDefinitionProperties));
                        context.ExecuteQuery();

                        // convert to copy
                        arcRoleDefinitions = this.DataConvertToArc.Convert(web, result);
                    },
                    "Load web [{0}] roleDefinitions",
                    parentWeb.Url);
            }
            return arcRoleDefinitions;
        }

        /// <summary>
        /// SiteUsers, like SiteGroups, are scoped to the site collection, not to the single web.
        /// </summary>
        public IEnumerable<IArcUser> LoadWebUsers(IArcWeb parentWeb)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcUser> arcUsers = null;
            // has copied before
            if (web.ClientObject.SiteUsers.IsCollectionValid())
            {
                arcUsers = this.DataConvertToArc.Convert(web.ClientObject.SiteUsers);
            }
            // need load from service
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    parentWeb.Url,
                    (context) =>
                    {
                        // do load
                        var result = context.LoadQuery(
                            context.Web.SiteUsers.Include(LoadQueryExpression.UserProperties));
                        context.ExecuteQuery();

                        // convert to copy
                        arcUsers = this.DataConvertToArc.Convert(result);
                    },
                    "Load web [{0}] users",
                    parentWeb.Url);
            }
            return arcUsers;
        }
        #endregion
    }
}
