/*
 * Routes each SharePoint change fetched during an incremental scan into the matching change
 * collection. A change is kept only if its web is selected in the tree, and for item, list and
 * view changes its list as well. Changes are collected first and merged only afterwards through
 * MergeChanges. Each collection merges what it has accumulated.
 */
using System;
using Microsoft.SharePoint.Client;
using EvroZa.Util;
using EvroZa.Util.Tree;
using Pellara.Office365.Util;
using Pellara.Office365.Log;
using Pellara.Office365;
using System.Web;
using EvroZa.Model;
using System.Collections.Concurrent;
using EvroZa.DbModel;
namespace EvroZa
{
    public static class IncrementChangeUtil
    {
        /// <summary>
        /// Only Add, Update, DeleteObject, Rename and Restore are accepted. Other types are logged
        /// as warnings and skipped rather than thrown, unlike ChangeUtils.MergeChange.
        /// </summary>
        public static void DoForChange(Change change,SharePointTreeWithSelect selectedTree) {
            switch (change.ChangeType) {
                case ChangeType.Add:
                case ChangeType.Update:
                case ChangeType.DeleteObject:
                case ChangeType.Rename:
                case ChangeType.Restore:
                    AddChanges(change, selectedTree);                    
                    break;
                default:
                    LogFactory.LogInstance.WriteWarning(string.Format("Not support the change type [{0}] for the change [{1}][{2}][{3}].",
                        change.ChangeType, change.GetType().FullName, change.Time, change.SiteId));
                    break;
            }

        }



        /// <summary>
        /// Merges items, lists, views and webs, in that order. NetworkService.MergeSiteChange calls
        /// this only after QuerySiteChanges has read changes for every web.
        /// </summary>
        public static void MergeChanges() {
            ItemChanges.Instance.MergeChanges();
            ListChanges.Instance.MergeChanges();
            ViewChanges.Instance.MergeChanges();
            WebChanges.Instance.MergeChanges();
        }


        /// <summary>
        /// A node counts as selected when its SelectType is anything other than UnSelect. Both the
        /// web and the list must pass.
        /// </summary>
        private static Boolean IsSelected(Guid webId, Guid listId, SharePointTreeWithSelect selectedTree) {
            return selectedTree.GetSelectType(webId) != SelectType.UnSelect && selectedTree.GetSelectType(listId) != SelectType.UnSelect; 
        }
        private static Boolean IsSelected(Guid webId, SharePointTreeWithSelect selectedTree) {
            return selectedTree.GetSelectType(webId) != SelectType.UnSelect;
        }

        private static Boolean IsSelected(ChangeItem changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, changeItem.ListId, selectedTree);            
        }

        private static Boolean IsSelected(ChangeView changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, changeItem.ListId, selectedTree);
        }

        private static Boolean IsSelected(ChangeWeb changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, selectedTree);
        }
        private static Boolean IsSelected(ChangeList changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, changeItem.ListId, selectedTree);
        }

        /// <summary>
        /// Dispatches on the runtime change class, checking ChangeItem, ChangeList, ChangeWeb and
        /// ChangeView in turn. A change for an unselected web or list is dropped without a log
        /// entry. Any other class is logged and dropped.
        /// </summary>
        private static void AddChanges(Change change, SharePointTreeWithSelect selectedTree) {
            if (change is ChangeItem) {
                var changeItem = change as ChangeItem;
                if (IsSelected(changeItem, selectedTree))
                {
                    ItemChanges.Instance.AddChange(changeItem);
                }
            }
            else if (change is ChangeList) {
                var changeItem = change as ChangeList;
                if (IsSelected(changeItem, selectedTree))
                {
                    ListChanges.Instance.AddChange(changeItem);
                }
            }
            else if (change is ChangeWeb) {
                var changeItem = change as ChangeWeb;
                if (IsSelected(changeItem, selectedTree))
                {
                    WebChanges.Instance.AddChange(changeItem);
                }
            }
            else if (change is ChangeView) {
                var changeItem = change as ChangeView;
                if (IsSelected(changeItem, selectedTree))
                {
                    ViewChanges.Instance.AddChange(changeItem);
                }
            }
            else {
                // The time is written to the millisecond, as yyyyMMdd HHmmssfff.
                LogFactory.LogInstance.WriteWarning(string.Format("Not support change type:[{0}] in add, SiteId:[{1}], Time:[{2}].",
                    change.GetType().FullName,change.SiteId,change.Time.ToString("yyyyMMdd HHmmssfff")));
            }
        }


    }
}
