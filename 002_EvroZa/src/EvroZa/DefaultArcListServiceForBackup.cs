/*
 * Backs up one SharePoint list's metadata into a shared data cache and drives the loading of its
 * items. DoForList adds the list and its change token to the cache, then loads the list's fields,
 * views, content types and role assignments through the metadata service and adds each to the
 * cache. LoadListItems passes item loading and the per-batch callback to the client-data service,
 * then saves the cache's pending database changes for the list.
 */
using EvroZa.Model;
using EvroZa.Network;
using EvroZa.Network.Utils;
using EvroZa.Service;
using EvroZa.Util;
using EvroZa.Utils;
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using EvroZa.Ex;
using Pellara.Office365.Log;
using Pellara.Office365.Util;

namespace EvroZa
{
    class DefaultArcListServiceForBackup : IArcListService, IArcListServiceForBackup
    {
        public readonly UriEx RootUri;

        public DefaultArcListServiceForBackup(UriEx rootUri)
        { 
            ListServiceForMetaData = NetworkServiceFactory.NewArcListServiceForBackupMetadata(rootUri);
            ListServiceForClientData = NetworkServiceFactory.NewArcListServiceForBackupClientdata(rootUri);
            // The cache is a process-wide instance, so whatever is added here is shared with other
            // services that use it.
            DataCache = Utils.DataCache.Instance;
            RootUri = rootUri;
        }

        public virtual IArcListServiceForClientData ListServiceForClientData { get; set; }

        public IArcListServiceForMetaData ListServiceForMetaData { get; set; }

        public IDataCache DataCache { get; set; }

        public virtual void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            // The list itself is cached first, then its change token and child metadata, which are
            // all stored against the same list.
            SaveList(list,parentWeb);
            SaveListChangeToken(list);

            var fields= ListServiceForMetaData.LoadListFields(list);
            SaveFieldToCache(fields, list);

            var views = ListServiceForMetaData.LoadListViews(list);
            SaveViewToCache(views, list);

            var contentTypes=ListServiceForMetaData.LoadContentType(list);
            SaveContentTypeToCache(contentTypes, list);

            var roleAssignments=ListServiceForMetaData.LoadRoleAssignments(list);
            SaveRoleAssignmentToCache(roleAssignments, list);
        }

        private void SaveListChangeToken(IArcList list)
        {
            DataCache.AddListChangeToken(list);
        }

        public void SaveContentTypeToCache(IEnumerable<IArcContentType> contentTypes, IArcList list)
        {
            DataCache.AddListContentTypes(contentTypes, list);
        }

        public void SaveFieldToCache(IEnumerable<IArcField> fields, IArcList list)
        {
            DataCache.AddListFields(fields, list);
        }

        public void SaveList(IArcList list, IArcWeb parentWeb)
        {
            DataCache.AddArcList(list, parentWeb);
        }

        public void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list)
        {
            DataCache.AddListRoleAssignments(roleAssignments, list);
        }

        public void SaveViewToCache(IEnumerable<IArcView> views, IArcList list)
        {
            DataCache.AddListViews(views, list);
        }

        /// <summary>
        /// DoForListItems gets each batch with the web, list, select type, start index and count,
        /// and returns the items it failed to save.
        /// </summary>
        public virtual IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>> DoForListItems)
        {
            var failedItems = ListServiceForClientData.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, DoForListItems);
            LogFactory.LogInstance.WriteProg("Start savechanges for list items");
            // Changes are written once, after all batches have loaded, with true passed as the
            // second argument to SaveChanges.
            DataCache.DbAccess.SaveChanges(parentList.Id,true);
            LogFactory.LogInstance.WriteProg("End savechanges for list items");
            return failedItems;
        }

        
    }
}
