/*
 * Holds, as one process-wide instance, the state an incremental run uses to decide which webs,
 * lists and items must be processed again. Init loads the stored change tokens and every object
 * left incomplete by the previous run. It then reads new SharePoint changes for each selected web
 * and keeps the returned token for each web. The NeedDeal-style checks combine three sources into
 * a ChangeReason flag set: merged changes held by WebChanges, ListChanges and ItemChanges, the
 * incomplete records, and the plan-change sets that SetWebPlanChanged and SetListPlanChanged
 * supply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using EvroZa.DbModel;
using Pellara.Office365;
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using EvroZa.Db;
using EvroZa.Model;
using Microsoft.SharePoint.Client;

namespace EvroZa
{
    internal class IncrementCache
    {
        public static IncrementCache Instance = new IncrementCache();

        /// <summary>
        /// Stored change tokens from the last run. Each is matched to a web by WebId to find where
        /// reading changes resumes.
        /// </summary>
        private IEnumerable<ArcWebChangeToken> _allWebChangeToken;
        private Dictionary<UriEx, ArcWebIncomplete> _allWebIncompleted = new Dictionary<UriEx, ArcWebIncomplete>();
        private Dictionary<Guid, ArcListIncomplete> _allListIncompleted = new Dictionary<Guid, ArcListIncomplete>();
        /// <summary>
        /// Incomplete files are indexed by list id and then list item id, since one item can have
        /// several files.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, List<ArcFileIncomplete>>> _allListFilesInCompleted = new Dictionary<Guid, Dictionary<int, List<ArcFileIncomplete>>>();
        /// <summary>
        /// Incomplete list items, keyed by list id and then item id.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, ArcListItemIncomplete>> _allListItemIncompleted = new Dictionary<Guid, Dictionary<int, ArcListItemIncomplete>>();

        private ArcWeb RootWeb;

        /// <summary>
        /// Webs and lists added to or removed from the backup plan. These stay null until the
        /// SetWebPlanChanged and SetListPlanChanged methods run, and checks with plan changes
        /// turned on read the add sets.
        /// </summary>
        private HashSet<UriEx> _addWebsForPlanChanged;
        private HashSet<UriEx> _deleteWebsForPlanChanged;
        private HashSet<Guid> _addListsForPlanChanged;
        private HashSet<Guid> _deleteListsForPlanChanged;

        /// <summary>
        /// Creates the database access and network service used by the loading and query steps.
        /// </summary>
        protected IncrementCache() {
            DbAccess = new DataAccessForIncrement();
            NetWorkService = new NetworkService();
            // The registered action swaps this instance and the web, list, view and item change
            // instances for new, empty ones, discarding all cached state together.
            Pellara.Office365.Exchange.InitDisposeStaticObject.RegisterDisposeObjectAction(() => { Instance = new IncrementCache(); WebChanges.Instance = new WebChanges(); ListChanges.Instance = new ListChanges(); ViewChanges.Instance = new ViewChanges(); ItemChanges.Instance = new ItemChanges(); });
        }

        public NetworkService NetWorkService { get; set; }

        public DataAccessForIncrement DbAccess { get; set; }

        /// <summary>
        /// New change token per web id, filled by Init. Only webs that had a stored token get an
        /// entry.
        /// </summary>
        public Dictionary<Guid, string> SiteToChangeToken { get; set; }

        /// <summary>
        /// Incomplete data must load first, because it also fills _allWebChangeToken, which
        /// QuerySiteChanges reads to find each web's starting token.
        /// </summary>
        internal void Init(UriEx rootSite, Util.Tree.SharePointTreeWithSelect selectedTree) {
            InitAllIncompletedData(rootSite);
            SiteToChangeToken = QuerySiteChanges(rootSite, selectedTree);
        }

        internal void InitByTree(Util.Tree.SharePointTreeWithSelect selectedTree) { 
        }

        private void InitAllIncompletedData(UriEx rootSite) {
            _allWebChangeToken = DbAccess.QueryWebChangeTokens();
            RootWeb = DbAccess.QueryWeb(rootSite);

            var webs = DbAccess.QueryWebIncompleted();
            var lists = DbAccess.QueryListIncompleted();
            var listItems = DbAccess.QueryListItemIncompleted();
            var files = DbAccess.QueryFileInCompleted();

            // Incomplete webs are keyed by site URL, and incomplete lists by list id.
            _allWebIncompleted = webs.Dic_ConvertToDictionary(w => new UriEx(w.SiteUrl));
            _allListIncompleted = lists.Dic_ConvertToDictionary(l => l.ListId);

            // Builds the two-level file index by hand, creating each list bucket and item bucket
            // on first use.
            foreach (var item in files) {
                Dictionary<int, List<ArcFileIncomplete>> itemDic;
                if (!_allListFilesInCompleted.TryGetValue(item.ListId, out itemDic)) {
                    itemDic = new Dictionary<int, List<ArcFileIncomplete>>();
                    _allListFilesInCompleted.Add(item.ListId, itemDic);
                }

                List<ArcFileIncomplete> fileList;
                if (!itemDic.TryGetValue(item.ListItemId, out fileList)) {
                    fileList = new List<ArcFileIncomplete>(4);
                    itemDic.Add(item.ListItemId, fileList);
                }

                fileList.Add(item);
            }
            _allListItemIncompleted = listItems.Dic_ConvertToDictionaryDic(f => f.ListId, f => f.ListItemId);

            LogFactory.LogInstance.WriteInfo(@"Incompleted stastics", 
                "There were [{0}] webs , [{1}] lists, [{2}] listItems, [{3}] files incompleted in last backup.",
                webs.Count(),
                lists.Count(),
                listItems.Count(),
                files.Count());
        }

      

        private string QuerySiteChanges(UriEx rootUrl, UriEx site, Util.Tree.SharePointTreeWithSelect selectedTree) {
            var webChangeToken = _allWebChangeToken.Where(m => m.WebPId == RootWeb.PID).FirstOrDefault();
            return NetWorkService.QuerySiteChange(rootUrl, site, webChangeToken.StringValue, selectedTree);
        }

        /// <summary>
        /// For each selected web with a stored token, reads all changes since that token and
        /// records the token that comes back. Webs without a stored token are skipped and get no
        /// entry. After every web is read, MergeSiteChange folds the collected raw changes
        /// together, and the NeedDeal checks rely on that merged result.
        /// </summary>
        internal Dictionary<Guid, string> QuerySiteChanges(UriEx rootUrl, Util.Tree.SharePointTreeWithSelect selectedTree) {
            var webs = selectedTree.GetWebs();
            var dic = new Dictionary<Guid, string>(webs.Count());
            foreach (var web in webs) {
                // If several stored tokens share a WebId, FirstOrDefault takes the first.
                var webChangeToken = _allWebChangeToken.Where(m => m.WebId == web.Id).FirstOrDefault();
                if (webChangeToken != null) {
                    string newChangeToken = NetWorkService.QuerySiteChange(rootUrl, web.Url, webChangeToken.StringValue, selectedTree);
                    dic.Add(web.Id, newChangeToken);
                }
            }
            NetWorkService.MergeSiteChange();
            return dic;
        }

        /// <summary>
        /// Builds the reason by OR-ing flags: the merged web change reason, Incompleted for a URL
        /// left incomplete, and AddInPlan only when isContainsPlanChanged is set and the URL is in
        /// the add set. Example: a web with merged reason R whose last backup failed gets R |
        /// Incompleted and returns true. A web found in none of these sources stays Ignore and
        /// returns false.
        /// </summary>
        internal bool IsWebNeedDeal(Guid webId, string webUrl, bool isContainsPlanChanged, out ChangeReason reason) {
            reason = ChangeReason.Ignore;

            ChangeReason changeReason = ChangeReason.Ignore;
            if (WebChanges.Instance.NeedDeal(webId, out changeReason)) {
                reason = reason | changeReason;
            }

            if (_allWebIncompleted.ContainsKey(webUrl)) {
                reason = reason | ChangeReason.Incompleted;
            }

            if (isContainsPlanChanged && _addWebsForPlanChanged.Contains(webUrl)) {
                reason = reason | ChangeReason.AddInPlan;
            }

            if (reason == ChangeReason.Ignore) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the list itself needs work, when any of its items changed or failed, or when
        /// its web is being added. The web check always consults the web add set, whatever
        /// isContainsPlanChanged says.
        /// </summary>
        internal bool IsListHasAnyChangedOrFailed(Guid listId, Guid webId, string webUrl, bool isContainsPlanChanged) {

            var isWebAdd = IsWebNeedDeal(webId, webUrl, true, out var webReason);

            var isListNeedDeal = IsListNeedDeal(listId, isContainsPlanChanged, out var listReason);


            var isListContainsOrListItemChangeOrFailed = IsListContainsListItemChangeOrFailed(listId,webId,webUrl);

            return isListNeedDeal || isListContainsOrListItemChangeOrFailed || webReason.IsAdd(); 
        }

        internal bool IsListNeedDeal(Guid listId, bool isContainsPlanChanged, out ChangeReason reason) {
            reason = ChangeReason.Ignore;

            ChangeReason changeReason = ChangeReason.Ignore;
            if (ListChanges.Instance.NeedDeal(listId, out changeReason)) {
                reason = reason | changeReason;
            }            

            if (_allListIncompleted.ContainsKey(listId)) {
                reason = reason | ChangeReason.Incompleted;
            }

            if (isContainsPlanChanged && _addListsForPlanChanged.Contains(listId)) {
                reason = reason | ChangeReason.AddInPlan;
            }

            if (reason == ChangeReason.Ignore) {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Looks only at the Incompleted flag. The check runs with plan changes on, so it also
        /// reads the list add set.
        /// </summary>
        internal bool IsListFailed(Guid listId) {
            var changeReason = ChangeReason.Ignore;
           IsListNeedDeal(listId, true, out changeReason);

            return (changeReason.IsIncompleted());
        }

        /// <summary>
        /// True only when the merged list change carries the Delete flag.
        /// </summary>
        internal bool IsListDeleted(Guid listId) {
            var changeReason = ChangeReason.Ignore;
            IsListNeedDeal(listId, true, out changeReason);

            return (changeReason.IsDelete());
        }


        /// <summary>
        /// True when ItemChanges holds any change for the list, when the list has an incomplete
        /// item, or when the web or the list carries an add flag (Add, AddInPlan or RestoreAdd).
        /// Both the web and list checks run with plan changes on.
        /// </summary>
        internal bool IsListContainsListItemChangeOrFailed(Guid listId, Guid webId, string webUrl) {
            var isWebAdd = IsWebNeedDeal(webId, webUrl, true, out var webReason);

            var isListNeedDeal =  IsListNeedDeal(listId, true, out var listReason);



            var hasContainsListItemChange = ItemChanges.Instance.IsListContainsItemChange(listId);
            var hasFailedListItem = _allListItemIncompleted.ContainsKey(listId);

            return hasContainsListItemChange || hasFailedListItem || webReason.IsAdd() || listReason.IsAdd();
        }

        /// <summary>
        /// Combines merged item changes, an incomplete record for the item, and incomplete files
        /// under it. FileIncompleted is a separate flag from Incompleted. An item bucket whose file
        /// list is empty does not count.
        /// </summary>
        internal bool IsListItemNeedDeal(IArcList parentList, IArcListItem listItem, out ChangeReason reason) {
            reason = ChangeReason.Ignore;

            ChangeReason changeReason = ChangeReason.Ignore;
            if (ItemChanges.Instance.NeedDeal(parentList.Id, listItem.Id, out changeReason)) {
                reason = reason | changeReason;
            }

            if (_allListItemIncompleted.TryGetValue(parentList.Id,out var failedDI) && failedDI.ContainsKey(listItem.Id)) {
                reason = reason | ChangeReason.Incompleted;
            }

            if (_allListFilesInCompleted.TryGetValue(parentList.Id, out var filesDic) && filesDic.TryGetValue(listItem.Id, out var filesList) && filesList.Count > 0) {
                reason = reason | ChangeReason.FileIncompleted;
            }

            if (reason == ChangeReason.Ignore) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses only merged web changes, not incomplete records or plan sets.
        /// </summary>
        internal bool IsWebNeedDeleted(Guid webId) {
            var reason = ChangeReason.Ignore;

            WebChanges.Instance.NeedDeal(webId, out reason);
            return reason.IsDelete();
        }

        /// <summary>
        /// Keeps the given sets as they are and logs only when either set is non-empty. Both
        /// arguments must be non-null, because Count is read on each.
        /// </summary>
        internal void SetWebPlanChanged(HashSet<UriEx> addWebs, HashSet<UriEx> deleteWebs) {
            _addWebsForPlanChanged = addWebs;
            _deleteWebsForPlanChanged = deleteWebs;

            if (addWebs.Count > 0 || deleteWebs.Count > 0) {
                LogFactory.LogInstance.WriteInfo("Plan may be changed.", "will add [{0}] webs:[{1}] and delete [{2}] webs:[{3}]",
                    addWebs.Count, string.Join(";", addWebs), deleteWebs.Count, string.Join(";", deleteWebs));
            }
        }
        /// <summary>
        /// Same as the web variant, keyed by list id and read by the list checks.
        /// </summary>
        internal void SetListPlanChanged(HashSet<Guid> addLists, HashSet<Guid> deleteLists) {
            _addListsForPlanChanged = addLists;
            _deleteListsForPlanChanged = deleteLists;

            if (addLists.Count > 0 || deleteLists.Count > 0) {
                LogFactory.LogInstance.WriteInfo("Plan may be changed.", "will add [{0}] lists:[{1}] and delete [{2}] lists:[{3}]",
                    addLists.Count,string.Join(";",addLists), deleteLists.Count, string.Join(";", deleteLists));
            }
        }

    }
}
