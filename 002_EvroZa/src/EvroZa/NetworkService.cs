/*
 * Reads a web's SharePoint change log in pages, starting from a stored token. Each change goes to
 * IncrementChangeUtil for filtering and collection. Afterwards the collected changes are merged
 * and a summary is logged.
 */
using System;
using System.Text;
using Microsoft.SharePoint.Client;
using Pellara.Office365;
using Pellara.Office365.Log;
using EvroZa.Util;
using Pellara.Office365.Util;
using EvroZa.Network;
using EvroZa.Util.Tree;

namespace EvroZa
{
    public class NetworkService
    {
        internal void MergeSiteChange() {
            IncrementChangeUtil.MergeChanges();

            // View changes are merged but not included in this log summary.
            var sb = new StringBuilder();
            WebChanges.Instance.ToStringForLog(sb);
            ListChanges.Instance.ToStringForLog(sb);
            ItemChanges.Instance.ToStringForLog(sb);
            LogFactory.LogInstance.WriteInfo("Changes stastics", "After merged, the information: \r\n{0}", sb.ToString());
        }

        /// <summary>
        /// Loops until a query returns no changes. After each page, the token of the last change
        /// becomes the next start, and the final token is returned to be stored for the next run. A
        /// web with no new changes gets lastChangeToken back unchanged.
        /// </summary>
        internal string QuerySiteChange(UriEx rootUrl, UriEx url, string lastChangeToken, Util.Tree.SharePointTreeWithSelect selectedTree) {
            string changeStart = lastChangeToken;
            int changeCount = 0;
            Boolean isContinue = true;
            while (isContinue)
            {
                SharePointContextPool.GetInstance(rootUrl).ExecuteQuery(url, (context) =>
                {
                    // ChangeQuery(true, true) requests all change types for all object types.
                    var changeQuery = new ChangeQuery(true, true);
                    changeQuery.ChangeTokenStart = new ChangeToken { StringValue = changeStart };
                    var changeCollection = context.Web.GetChanges(changeQuery);
                    context.Load(changeCollection);
                    context.ExecuteQuery();
                    changeCount += changeCollection.Count;
                    if (changeCollection.Count == 0)
                    {
                        isContinue = false;
                        return;
                    }
                    else
                        AddChangeInformation(changeCollection, selectedTree);
                    changeStart = changeCollection[changeCollection.Count - 1].ChangeToken.StringValue;
                }, "Get web {0} changes.", url);                                
            }
            return changeStart;
        } 

        private void AddChangeInformation(ChangeCollection changeCollection, Util.Tree.SharePointTreeWithSelect selectedTree) {
            foreach (Change change in changeCollection) {
                IncrementChangeUtil.DoForChange(change, selectedTree);
            }
        }


      }
}
