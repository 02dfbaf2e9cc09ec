/*
 * Loads the SharePoint web hierarchy for a tree view: one web, its lists and its direct sub webs,
 * each converted to Arc objects through DataConvertToArc. Every query runs through the context
 * pool instance chosen by RootUrl, while the url of each call picks the target web. The lists and
 * sub web loaders reuse a collection the parent's client object already holds and query the
 * service only when it does not. The three virtual expression properties decide which fields are
 * fetched, so a subclass can widen a load without changing the methods.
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
    internal partial class DefaultArcWebServiceForTree : IArcWebService, IArcWebServiceForClientData
    {
        #region Fields

        /// <summary>
        /// This value selects the pool instance for every query, while the url argument of each
        /// call chooses which web is read.
        /// </summary>
        public readonly UriEx RootUrl;

        #endregion

        #region Constructors

        public DefaultArcWebServiceForTree(UriEx rootUrl)
        {
            this.RootUrl = rootUrl;

            // The converter is created once per service. The public setter lets callers replace it
            // afterwards.
            DataConvertToArc = NetworkServiceFactory.NewDataConvertForArc();
        }

        #endregion

        #region Properties

        public virtual IDataConvertToArc DataConvertToArc { get; set; }

        /// <summary>
        /// The same instance is returned, since this class implements IArcWebServiceForClientData
        /// itself.
        /// </summary>
        public IArcWebServiceForClientData ServiceForClientData
        {
            get { return this; }
        }

        /// <summary>
        /// This set is used by LoadWeb, which a subclass can widen by overriding it.
        /// </summary>
        protected virtual Expression<Func<Web, object>>[] WebProperties
        {
            get { return LoadQueryExpression.WebProperties_ForTree; }
        }

        protected virtual Expression<Func<Web, object>>[] ListProperties
        {
            get { return LoadQueryExpression.ListProperties_ForTree; }
        }

        protected virtual Expression<Func<Web, object>>[] SubWebProperties
        {
            get { return LoadQueryExpression.SubWebProperties_ForTree; }
        }
        #endregion

        #region Public methods

        public void DoForWeb(IArcWeb currentWeb,
            bool isRootWeb,
            SelectType selectType)
        {

        }

        /// <summary>
        /// Fetches the web at webUrl with WebProperties in one round trip and ignores parentWeb and
        /// selectType. Conversion runs after the pool call returns, on the Web captured in the
        /// callback.
        /// </summary>
        public IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType)
        {
            Web web = null;
            // do load
            SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                webUrl,
                (context) =>
                {
                    // do load
                    context.Load(context.Web,
                         WebProperties);
                    context.ExecuteQuery();

                    // convert to copy
                    web = context.Web;
                },
                "Load web [{0}] for tree",
                webUrl);

            return this.DataConvertToArc.Convert(web);
        }

        public virtual IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            var web = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcList> arcLists = null;
            // Reusing the lists already loaded on the parent's client object skips the server
            // call.
            if (web.ClientObject.Lists.IsCollectionValid())
            {
                arcLists = this.DataConvertToArc.Convert(web.ClientObject.Lists);
            }
            // need load from service
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    url,
                    (context) =>
                    {
                        // do load
                        context.Load(context.Web,
                             ListProperties);
                        context.ExecuteQuery();

                        // convert to copy
                        arcLists = this.DataConvertToArc.Convert(context.Web.Lists);
                    },
                    "Load web [{0}] lists for tree",
                    url);
            }
            return arcLists;
        }

        /// <summary>
        /// Returns the direct child webs of parentWeb, taken from its client object when already
        /// loaded, otherwise queried at url.
        /// </summary>
        public IEnumerable<IArcWeb> LoadSubWebs(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            var web = parentWeb as ArcWebWithClientObject;
            IEnumerable<IArcWeb> arcWebs = null;
            // if load sub webs from locally
            if (web.ClientObject.Webs.IsCollectionValid())
            {
                arcWebs = this.DataConvertToArc.Convert(web.ClientObject.Webs);
            }
            else // if load sub webs from service
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                    url,
                    (context) =>
                    {
                        // The first round trip loads only the child web collection, which the loop
                        // needs before it can request properties per child.
                        context.Load(context.Web.Webs);
                        context.ExecuteQuery();

                        // Each child gets its own ExecuteQuery call. For example, a web with 5 sub
                        // webs costs 1 + 5 = 6 round trips.
                        foreach (var subWeb in context.Web.Webs)
                        {
                            context.Load(subWeb, SubWebProperties);
                            context.ExecuteQuery();
                        }

                        arcWebs = this.DataConvertToArc.Convert(context.Web.Webs);
                    },
                    "load web [{0}] sub webs for tree",
                    url
                    );
            }
            return arcWebs;
        }

        public void DoForSite(UriEx site)
        {

        }

        public IArcSite LoadSite(UriEx site)
        {
            return null;
        }
        #endregion
    }
}
