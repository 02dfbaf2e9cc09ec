/*
 * Wraps web-level SharePoint client queries used during restore, running each one through the
 * per-thread context pool together with a formatted description of the request.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Exchange.Util.Setting;
using EvroZa.Util;
using EvroZa.Network;
using EvroZa.Network.Utils;
using EvroZa.Model;

namespace EvroZa
{
    public class WebServiceNetworkForRestore : IWebServiceNetworkForRestore
    {
        public ListTemplate GetListTemplate(Web web, Guid listTemplateFeatureId)
        {
            // ListTemplates is loaded only when the collection is not already valid, so repeated
            // calls on the same Web reuse it.
            if (!ClientObjectCollectionUtils.IsCollectionValid(web.ListTemplates))
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(web.Url, context =>
                {
                    context.Load(web, w => w.ListTemplates);
                    context.ExecuteQuery();
                }, "get list template [{0}] of web [{1}].", web.Url, listTemplateFeatureId);
            }

            // Returns the first template whose FeatureId matches, or null if none does.
            var template = web.ListTemplates.Where(m => m.FeatureId == listTemplateFeatureId).FirstOrDefault();
            return template;
        }

        public Web QueryWeb(string webUrl, Guid webId)
        {
            Web queryWeb = null;
            // The Web loaded for webUrl with the restore expression is captured from inside the
            // callback and returned.
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(webUrl, context =>
            {
                context.Load(context.Web, LoadQueryExpression.expression_web_restore);
                context.ExecuteQuery();
                queryWeb = context.Web;
            }, "Get web [{0}].", webUrl);

            return queryWeb;
        }
    }
}
