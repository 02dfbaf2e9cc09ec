/*
 * Reads the folders directly under one web and converts them to IArcFolder objects with
 * DataConvertToArc.
 */
using EvroZa.Model;
using EvroZa.Network.Utils;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;

namespace EvroZa.Network
{
    internal partial class DefaultArcWebServiceForTree
    {
        public IEnumerable<IArcFolder> LoadWebFolders(IArcWeb parentWeb)
        {
            IEnumerable<IArcFolder> arcFolders = null;
            // Runs against parentWeb.Url through the pool of RootUrl. arcFolders stays null unless
            // the delegate gets past Convert.
            SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(
                parentWeb.Url,
                (context) =>
                {
                    // The Include expression decides which folder properties the query brings
                    // back.
                    var result = context.LoadQuery(context.Web.Folders.Include(LoadQueryExpression.expression_Web_Folder));
                    context.ExecuteQuery();
                    arcFolders = this.DataConvertToArc.Convert(result);
                },
                "Load web [{0}] Folders",
                parentWeb.Url);
            return arcFolders;
        }
    }
}
