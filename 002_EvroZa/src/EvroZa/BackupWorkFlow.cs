/*
 * Walks a SharePoint site tree for backup, starting from one site URL and descending depth-first
 * through its subwebs. Each web is loaded, filtered twice (first on its own, then by its computed
 * SelectType) and processed. Then the EventWebDoCompleted event is raised, then the web's lists
 * and their items are handled, and its subwebs are visited last. Loading, processing and filtering
 * go through virtual or abstract members, so a derived class supplies the services and selection
 * rules. The root walk sets RootWeb and _rootSiteUrl, which stay fixed for the rest of the run.
 */
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using EvroZa.Model;
using EvroZa.Service;
using Microsoft.SharePoint.Client;
using EvroZa.Util;
using File = System.IO.File;
using EvroZa.Ex;
using Microsoft.SharePoint.Client.Taxonomy;
using Pellara.Office365.Util;

namespace EvroZa
{
    public abstract partial class BackupWorkFlow
    {
        /// <summary>
        /// Only stores the credentials in the readonly fields; nothing is checked or used here.
        /// </summary>
        protected BackupWorkFlow(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
        public readonly string UserName;
        public readonly string Password;

        /// <summary>
        /// These services back every delegating method below, so a derived class must assign them
        /// (or override the properties) before DoBackup runs; otherwise those calls hit a null
        /// reference.
        /// </summary>
        protected virtual IArcWebService ArcWebService { get; set; }
        protected virtual IArcListService ArcListService { get; set; }
        protected virtual IArcListItemService ArcListItemService { get; set; }
        /// <summary>
        /// Handed unchanged to every ArcListItemService.DoForListItem call.
        /// </summary>
        protected ITaskManager TaskManager { get; set; }
        protected virtual IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType)
        {
            return ArcWebService.ServiceForClientData.LoadWeb(webUrl, parentWeb, selectType);
        }
        protected virtual void DoForWebAfterLoad(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            ArcWebService.DoForWeb(web, isRootWeb, selectType);
        }
        protected virtual IEnumerable<IArcWeb> LoadSubWebs(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            return ArcWebService.ServiceForClientData.LoadSubWebs(url, parentWeb, selectType);
        }
        /// <summary>
        /// Each web is checked in a fixed order: IsWebInvalid first, then GetWebSelectType, then
        /// IsWebInvalidBySelectType with that result. A true from either check skips the web and
        /// its whole subtree.
        /// </summary>
        protected abstract SelectType GetWebSelectType(IArcWeb web);
        protected abstract bool IsWebInvalid(IArcWeb web);
        protected abstract bool IsWebInvalidBySelectType(IArcWeb web, SelectType selectType);

        protected virtual IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            return ArcWebService.ServiceForClientData.LoadLists(url, parentWeb, selectType);
        }
        protected virtual void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            ArcListService.DoForList(parentWeb, webSelectType, list, listSelectType);
        }


        protected abstract SelectType GetListSelectType(IArcWeb parentWeb, SelectType parentWebSelectType, IArcList list);
        /// <summary>
        /// Rejects hidden lists and lists whose BaseTemplate ListExtension.IsSupport does not
        /// accept. EnumerableLists drops those same lists before EnumList is reached.
        /// </summary>
        protected virtual bool IsListInvalid(IArcWeb parentWeb, SelectType webSelectType, IArcList list)
        {
            if (list.Hidden||!ListExtension.IsSupport(list.BaseTemplate))
            {
                return true;
            }
            return false;
        }
        protected abstract bool IsListInvalidBySelectType(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType);
        /// <summary>
        /// Passes DoForListItemCollection as a method group, so an override of it is used when the
        /// list service calls back.
        /// </summary>
        protected virtual IEnumerable<IArcListItem> LoadListItems(IArcWeb parentWeb, IArcList parentList, UriEx siteUrl, SelectType parentListSelectType)
        {
            return ArcListService.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, DoForListItemCollection);
        }
        protected virtual IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> listItemCollection, IArcWeb web, IArcList parentList,
            SelectType listSelectType, int startIndex, int count)
        {
            return ArcListItemService.DoForListItemCollection(listItemCollection, web, parentList, listSelectType, startIndex, count);
        }
        protected virtual void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {
            ArcListItemService.DoForListItem(parentWeb, parentList, listItem, parentListSelectType, TaskManager);
        }

        public event EventHandler<EventWebDoCompletedArgs> EventWebDoCompleted;

        /// <summary>
        /// The default accepts every item; overrides return true to skip an item before
        /// DoForListItem.
        /// </summary>
        protected virtual bool FuncIsListItemInvalid(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType, IArcListItem listItem, SelectType listItemSelectType)
        {
            return false;
        }

        /// <summary>
        /// The root starts with no parent web and SelectType.None; its real select type is computed
        /// after loading.
        /// </summary>
        public virtual void DoBackup(UriEx site)
        {
            _rootSiteUrl = site;
            IArcWeb parentWeb = null;
            DoBackupForEachSite(site, true, null, ref parentWeb, SelectType.None);
        }

        /// <summary>
        /// Holds the URL passed to DoBackup until the root web loads, then the loaded web's Url.
        /// </summary>
        protected UriEx _rootSiteUrl { get; set; }

        /// <summary>
        /// This web is root site.
        /// </summary>
        public IArcWeb RootWeb { get; protected set; }

        public bool IsExcludeHiddenItems { get; set; }

        /// <summary>
        /// Steps run in order: load, record the root, filter, process, raise the event, then
        /// enumerate children. The currentWeb reference receives the freshly loaded web.
        /// </summary>
        protected virtual void DoBackupForEachSite(UriEx site, bool isRootSite, IArcWeb parentWeb, ref IArcWeb currentWeb, SelectType selectType = SelectType.None)
        {
            currentWeb = LoadWeb(site, parentWeb, selectType);
            if (isRootSite)
            {
                // Only the DoBackup call passes isRootSite as true; subwebs arrive with false, so
                // these are set once per run.
                _rootSiteUrl = currentWeb.Url;
                this.RootWeb = currentWeb;
            }
            if (IsWebInvalid(currentWeb))
            {
                return;
            }
            SelectType webSelectType = SelectType.None;
            webSelectType = GetWebSelectType(currentWeb);
            if (IsWebInvalidBySelectType(currentWeb, webSelectType))
            {
                return;
            }
            DoForWebAfterLoad(currentWeb, isRootSite, webSelectType);

            #region Event Handler

            // The null check skips raising when nobody subscribed. The event fires after the web
            // is processed but before its lists and subwebs.
            if (EventWebDoCompleted != null)
            {
                EventWebDoCompleted(this, new EventWebDoCompletedArgs() { CurrentWeb = currentWeb, IsRoot = isRootSite });
            }

            #endregion

            EnumWebChildren(currentWeb, webSelectType, parentWeb);
        }

        protected virtual void EnumWebChildren(IArcWeb web, SelectType selectType, IArcWeb parentWeb)
        {
            // Subwebs are loaded first but enumerated only after all of this web's lists and items
            // are done.
            IEnumerable<IArcWeb> subWebs = LoadSubWebs(web.Url, web, selectType);
            EnumerableWebSubLists(web, selectType);
            EnumSubWebs(web.Url, subWebs, web, selectType);
        }

        protected virtual void EnumSubWebs(UriEx site, IEnumerable<IArcWeb> subWebs, IArcWeb parentWeb, SelectType parentWebSelectType)
        {
            // Subwebs are filtered here before recursion, and DoBackupForEachSite filters the
            // reloaded web again.
            ForEachItems(subWebs, (subWeb, index) =>
                {
                    if (IsWebInvalid(subWeb))
                    {
                        return;
                    }
                    SelectType selectType = SelectType.None;
                    selectType = GetWebSelectType(subWeb);
                    if (IsWebInvalidBySelectType(subWeb, selectType))
                    {
                        return;
                    }
                    // Recursion passes the current web as parentWeb, so each level sees its direct
                    // parent.
                    EnumSubWeb(subWeb, false, selectType, parentWeb, parentWebSelectType);
                },
                "Enum web [{0}] sub webs", site);
        }

        protected virtual void EnumSubWeb(IArcWeb web, bool isRoot, SelectType webSelectType, IArcWeb parentWeb, SelectType parentWebSelectType)
        {
            // The web is reloaded from its Url using the select type computed by the caller.
            // Writing into the ref parameter replaces only this local variable.
            DoBackupForEachSite(web.Url, isRoot, parentWeb, ref web, webSelectType);
        }

        protected virtual void ForEachItems<T>(IEnumerable<T> collections,  Action<T, int> doForItem, string descriptionFormat, params object[] args)
        {
            // The index passed to the callback starts at 0 and increases by one per item, e.g.
            // three lists get 0, 1, 2.
            int id = 0;
            foreach (T item in collections)
            {
                doForItem(item, id++);
            }
        }

        protected virtual void EnumerableWebSubLists(IArcWeb web, SelectType parentWebSelectType)
        {
            IEnumerable<IArcList> lists = LoadLists(web.Url, web, parentWebSelectType);
            EnumerableLists(lists, web, parentWebSelectType);
        }

        protected virtual void EnumerableLists(IEnumerable<IArcList> lists, IArcWeb web, SelectType parentWebSelectType)
        {
            // ToList materializes the filtered lists once, so the logging loop and the enumeration
            // loop below use the same snapshot instead of re-running the query.
            lists = lists.Where(l => ListExtension.IsSupport(l.BaseTemplate) && !l.Hidden).ToList();

            foreach (IArcList list in lists)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Supported list items, List Title:{0} , List BaseTemplate:{1} , List hidden:{2}",
                                                                       list.Title, list.BaseTemplate, list.Hidden));
            }

            ForEachItems(lists, (list, index) => { EnumList(web, parentWebSelectType, list); }, "Enum web [{0}][{1}] sub lists",web.Title, web.Id);
        }

        protected virtual void AfterEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {

        }

        /// <summary>
        /// AfterEnumList runs only when the list passes both filters and its items have been
        /// handled.
        /// </summary>
        protected virtual void EnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            if (IsListInvalid(web, parentWebSelectType, list))
            {
                return;
            }
            SelectType listSelectType = SelectType.None;
            listSelectType = GetListSelectType(web, parentWebSelectType, list);
            if (IsListInvalidBySelectType(web, parentWebSelectType, list, listSelectType))
            {
                return;
            }
            EnumListAfterFilter(web, parentWebSelectType, list, listSelectType);
            AfterEnumList(web, parentWebSelectType, list);
        }

        protected virtual void EnumListAfterFilter(IArcWeb web, SelectType parentWebSelectType, IArcList list, SelectType listSelectType)
        {
            DoForList(web, parentWebSelectType, list, listSelectType);
            // The list itself is processed before its items are loaded, and items are loaded with
            // the list's select type.
            IEnumerable<IArcListItem> listItemCollection = LoadListItems(web, list, web.Url, listSelectType);
            ForEachItems(listItemCollection, (item, index) =>
                {
                    SelectType listItemSelectType = SelectType.None;
                    // Items get their own select type from GetListItemSelectType, and
                    // DoForListItem receives that value, not the list's.
                    listItemSelectType = GetListItemSelectType(web, list, item);
                    if (FuncIsListItemInvalid(web, parentWebSelectType, list, listSelectType, item, listItemSelectType))
                    {
                        return;
                    }
                    DoForListItem(web, list, item, listItemSelectType);
                },"Enum list [{0}][{1}] of web [{2}] sub list items", list.Title, list.Id, web.Title);

        }
    }

    /// <summary>
    /// Carries the web that finished processing and whether it is the root.
    /// </summary>
    public class EventWebDoCompletedArgs : EventArgs
    {
        public IArcWeb CurrentWeb { get; set; }

        public int Level { get; set; }

        public bool IsRoot { get; set; }
    }
}
