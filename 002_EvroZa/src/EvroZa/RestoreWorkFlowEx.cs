/*
 * Extends the base restore workflow with progress reporting and per-list success and failure
 * counting. Most overrides bracket the base call with matching Start and End calls on the
 * ProgressManager singleton, while a few pass straight through. RestoreEachList decides which
 * lists are skipped, catches failures other than cancellation and updates the inherited counters.
 * Restore then reports those counters once the whole run has finished, and IsHasListRestoreFailed
 * reads them afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using EvroZa.Browser;
using EvroZa.DbModel;
using EvroZa.Restore;
using EvroZa.Util;
using EvroZa.Model;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;

namespace EvroZa
{
    public class RestoreWorkFlowEx : RestoreWorkFlow
    {
        /// <summary>
        /// True once any list has been counted as failed, whether by a false result or a caught
        /// exception; it is meaningful only after Restore has run.
        /// </summary>
        public bool IsHasListRestoreFailed()
        {
            if (m_RestoreListFailedCount != 0)
            {
                return true;
            }
            return false;
        }

        public RestoreWorkFlowEx(string userName, string password, string rootFolder, RestoreOption option, SelectedItemInUrlCollection selectedItems) : base(userName, password, rootFolder, option, selectedItems)
        {
        }

        /// <summary>
        /// The total count is passed as read from the inherited field; this class only increments
        /// the success and failure counters.
        /// </summary>
        public override void Restore()
        {
            ProgressManager.Instance.Restore_Start();
            base.Restore();
            // The success count is reported as the restored list total, with null as the first
            // argument.
            ProgressManager.Instance.Restore_SetRestoredTotalListCount(null, m_RestoreListSuccessCount);
            ProgressManager.Instance.Restore_End(m_RestoreListTotalCount, m_RestoreListSuccessCount, m_RestoreListFailedCount);
        }

        /// <summary>
        /// Lists flagged as site assets, system or application lists are skipped with a warning;
        /// success stays true, so a skipped list counts as a success. Example: of three lists, one
        /// system list skipped, one restored and one throwing an IOException, the result is success
        /// 2 and failed 1.
        /// </summary>
        public override bool RestoreEachList(RestoreListFromTree list)
        {
            try
            {
                ProgressManager.Instance.RestoreEachList_Start(list.ListInDb.Title, list.ParentWeb.Url);
                bool success = true;
                if (list.ListInDb.IsSiteAssetsLibrary)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("list [{0}] is site assets library, will skip.", list.ListInDb.RootFolderName));
                }
                else if (list.ListInDb.IsSystemList)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("list [{0}] is system list, will skip.", list.ListInDb.RootFolderName));
                }
                else if(list.ListInDb.IsApplicationList)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("list [{0}] is application list, will skip.", list.ListInDb.RootFolderName));
                }
                else
                {
                    success = base.RestoreEachList(list);
                }
                ProgressManager.Instance.RestoreEachList_End(list.ListInDb.Title, list.ParentWeb.Url);
                if (success)
                {
                    m_RestoreListSuccessCount++;
                }
                else
                {
                    m_RestoreListFailedCount++;
                }
                return success;
            }
            catch (Exception ex)
            {
                // Cancellation is rethrown so it ends the run without being counted as a failure
                // and without RestoreEachList_End being reported.
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                // For any other exception, Failed is reported in place of RestoreEachList_End, and
                // false is returned instead of propagating the exception.
                ProgressManager.Instance.RestoreEachList_Failed(list.ListInDb.Title, ex);
                m_RestoreListFailedCount++;
                return false;
            }
        }

        public override void RestoreWeb(ArcWeb webInDb, int level, List<IClientObject> parentsInDb, List<ClientObject> parentsInServer, List<RestoreListFromTree> restoreLists, SelectType webSelectType)
        {
            ProgressManager.Instance.RestoreWeb_Start(webInDb.Url);
            // If the base call throws, RestoreWeb_End is not reported; the same holds for every
            // Start/End pair in this class.
            base.RestoreWeb(webInDb, level, parentsInDb, parentsInServer, restoreLists, webSelectType);
            ProgressManager.Instance.RestoreWeb_End(webInDb.Url);
        }

        public override void RestoreNode(TreeNode<TreeData, string> node, int level, 
            List<IClientObject> parentsInDb, List<ClientObject> parentsInServer,
            List<RestoreListFromTree> restorelists)
        {
            // Pass-through; the override adds nothing to the base behaviour, as with
            // CreateOrGetList, UpdateListSetting and the view property methods.
            base.RestoreNode(node, level, parentsInDb, parentsInServer, restorelists);
        }

        public override List CreateOrGetList(RestoreListFromTree listFromTree, out bool isNew, out string listName, out string listTitle)
        {
            return base.CreateOrGetList(listFromTree, out isNew, out listName, out listTitle);
        }

        public override bool RestoreList(RestoreListFromTree listFromTree)
        {
            ProgressManager.Instance.RestoreList_Start(listFromTree.ListInDb.Title, listFromTree.ParentWeb.Url);
            bool ret = base.RestoreList(listFromTree);
            ProgressManager.Instance.RestoreList_End(listFromTree.ListInDb.Title, listFromTree.ParentWeb.Url);
            return ret;
        }

        public override int RestoreListItems(RestoreListFromTree listFromTree, Web parentWebInServer, 
            bool isNew, List currentListInServer, 
            Dictionary<string, ContentType> dbContentTypeId2NewContentType)
        {
            // Progress here uses the server list title and web url, whereas RestoreList and
            // RestoreEachList use the db list title.
            ProgressManager.Instance.RestoreListItems_Start(currentListInServer.Title, parentWebInServer.Url);
            int ret = base.RestoreListItems(listFromTree, parentWebInServer, isNew, currentListInServer, dbContentTypeId2NewContentType);
            ProgressManager.Instance.RestoreListItems_End(currentListInServer.Title, parentWebInServer.Url);
            return ret;
        }

        public override void UpdateListSetting(List currentListInServer, ArcList listInDb, string listTitle)
        {
            base.UpdateListSetting(currentListInServer, listInDb, listTitle);
        }
        public override ListCreationInformation CreateList(ArcList listInDb, ListTemplate listTemplate, string listName, string listTitle)
        {
            ProgressManager.Instance.CreateList_Start(listTitle);
            var ret = base.CreateList(listInDb, listTemplate, listName, listTitle);
            ProgressManager.Instance.CreateList_End(listTitle);
            return ret;
        }

        public override Dictionary<string, ContentType> RestoreListMetaData(List currentList, ArcList list, Web parentWebInServer, IEnumerable<IClientObject> parentObjs, bool isNewList)
        {
            ProgressManager.Instance.RestoreListMetaData_Start(currentList.Title);
            var ret = base.RestoreListMetaData(currentList, list, parentWebInServer, parentObjs, isNewList);
            ProgressManager.Instance.RestoreListMetaData_End(currentList.Title);
            return ret;
        }

        public override void RestoreListContentTypes(List currentList, ArcList list, Web parentWebInServer, IEnumerable<IClientObject> parentObjs, bool isNewList, out HashSet<Guid> newFieldsInContentType, out Dictionary<string, ContentType> dbContentTypeIdToNewContentType)
        {
            ProgressManager.Instance.RestoreListContentTypes_Start(currentList.Title);
            // The out values are assigned by the base call before the End notification is raised.
            base.RestoreListContentTypes(currentList, list, parentWebInServer, parentObjs, isNewList, out newFieldsInContentType, out dbContentTypeIdToNewContentType);
            ProgressManager.Instance.RestoreListContentTypes_End(currentList.Title);
        }

        public override Dictionary<string, Field> RestoreListFields(List currentList, ArcList list, Web parentWebInServer, IEnumerable<IClientObject> parentObjs, bool isNewList, HashSet<Guid> newFieldsInContentType)
        {
            ProgressManager.Instance.RestoreListFields_Start(currentList.Title);
            var ret = base.RestoreListFields(currentList, list, parentWebInServer, parentObjs, isNewList, newFieldsInContentType);
            ProgressManager.Instance.RestoreListFields_End(currentList.Title);
            return ret;
        }

        public override void RestoreListRoleAssignments(List newList, ArcList list, IEnumerable<IClientObject> parentObjs)
        {
            ProgressManager.Instance.RestoreListRoleAssignments_Start(newList.Title);
            base.RestoreListRoleAssignments(newList, list, parentObjs);
            ProgressManager.Instance.RestoreListRoleAssignments_End(newList.Title);
        }

        public override void RestoreListViews(List newList, ArcList list, Dictionary<string, ContentType> dbContentTypeIdToNewContentType, Web parentWebInServer, IEnumerable<IClientObject> parentObjs, Dictionary<string, Field> dbFieldInternalNameToFieldInServer, bool isNew)
        {
            ProgressManager.Instance.RestoreListViews_Start(newList.Title);
            base.RestoreListViews(newList, list, dbContentTypeIdToNewContentType, parentWebInServer, parentObjs, dbFieldInternalNameToFieldInServer, isNew);
            ProgressManager.Instance.RestoreListViews_End(newList.Title);
        }

        public override bool SetViewFieldProperties(View viewInServer, ArcView viewInDb, Dictionary<string, Field> oldInternalNameToFieldForServer)
        {
            bool ret =  base.SetViewFieldProperties(viewInServer, viewInDb, oldInternalNameToFieldForServer);
            return ret;
        }

        public override bool SetViewProperties(View viewInServer, ArcView viewInDb, Dictionary<string, ContentType> dbContentTypeIdToNewContentType, Dictionary<string, Field> oldInternalNameToFieldForServer)
        {
            return base.SetViewProperties(viewInServer, viewInDb, dbContentTypeIdToNewContentType, oldInternalNameToFieldForServer);
        }

        public override void RestoreSite(ArcWeb web, IEnumerable<DbModel.IDbClientObject> parentWebs)
        {
            ProgressManager.Instance.RestoreSite_Start(web.Url);
            base.RestoreSite(web, parentWebs);
            ProgressManager.Instance.RestoreSite_End(web.Url);
        }
    }
}
