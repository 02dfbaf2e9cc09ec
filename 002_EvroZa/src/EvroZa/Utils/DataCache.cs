/*
 * Acts as a process-wide cache in front of the backup database, so each archived web, list, field,
 * folder, content type, view, group, user and role definition is converted and saved once per key,
 * and database PIDs are copied back onto the source objects. Each Add method locks the cache of
 * the type it inserts, adds to it, then saves the new rows and the links to the owning web or
 * list. Owners must be added first: AddArcWeb before any web-level call, and AddArcList before
 * list-level calls, because GetDataForDb throws for unknown keys. Dispose swaps Instance for a
 * fresh cache, so nothing cached before then is known afterwards.
 */
using Pellara.Office365.Exchange.Manager;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvroZa.Utils
{
    class DataCache : IDataCache, IDisposable
    {
        WebCache _webCache = new WebCache();
        ListCache _listCache = new ListCache();
        ContentTypeCache _contentTypeCache = new ContentTypeCache();
        FieldCache _fieldCache = new FieldCache();
        FolderCache _folderCache = new FolderCache();
        GroupCache _groupCache = new GroupCache();
        WebRoleDefinitionCache _webRoleDefinitionCache = new WebRoleDefinitionCache();
        UserCache _userCache = new UserCache();
        ViewCache _viewCache = new ViewCache();
        /// <summary>
        /// Maps each interface type to its cache for GetCache; a type with no entry makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        Dictionary<Type, object> _cacheDic = new Dictionary<Type, object>();
        IDataConvertToDb DataConvertToDb = new DataConvertToDb();

        /// <summary>
        /// static instance
        /// </summary>
        public static IDataCache Instance = new DataCache();

        /// <summary>
        /// private constructor.
        /// </summary>
        private DataCache()
        {
            DbAccess = new SharePointDbAccessForBackup();
            _cacheDic.Add(typeof(IArcWeb), _webCache);
            _cacheDic.Add(typeof(IArcList), _listCache);
            _cacheDic.Add(typeof(IArcContentType), _contentTypeCache);
            _cacheDic.Add(typeof(IArcField), _fieldCache);
            _cacheDic.Add(typeof(IArcFolder), _folderCache);
            _cacheDic.Add(typeof(IArcGroup), _groupCache);
            _cacheDic.Add(typeof(IArcUser), _userCache);
            _cacheDic.Add(typeof(IArcWebRoleDefinition), _webRoleDefinitionCache);
            _cacheDic.Add(typeof(IArcView), _viewCache);
            //register the instance for dispose
            DisposeManager.RegisterInstance(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Replaces the shared Instance with an empty cache. Code that still holds the old
            // reference keeps its old state, and the new instance registers itself for dispose in
            // its own constructor.
            Instance = new DataCache();
        }
        public ISharePointDbAccessForBackup DbAccess { get; set; }

        #region IArcWeb

        /// <summary>
        /// Saves only the first time a web's Id is seen. A repeat call leaves web.PID as it is,
        /// because the PID is copied only after a save.
        /// </summary>
        public void AddArcWeb(IArcWeb web)
        {
            lock (_webCache.Lock)
            {
                if (_webCache.AddData(web))
                {
                    var webInDB = _webCache.GetDataForDb(web);
                    DbAccess.SaveArcWeb(webInDB);
                    web.PID = webInDB.PID;
                }
            }
        }

        /// <summary>
        /// Uses an "as" cast, so generic arguments that differ from the registered cache give null.
        /// For example, asking for IArcGroup with a Guid key fails because GroupCache keys by int.
        /// </summary>
        private CacheBase<T, TInDb, TKey> GetCache<T, TInDb, TKey>(Type type)
        {
            return _cacheDic[type] as CacheBase<T, TInDb, TKey>;
        }

        /// <summary>
        /// Saves metadata items such as fields, folders, views, groups and users for one owning web
        /// or list. It then links all of them to the owner's database object and copies PIDs back
        /// through SetPID.
        /// </summary>
        private void AddClientObjectMetaDatas
            <TClientObject, TClientObjectInDb, TKeyOfClientObject, TMetaDataObject, TMetaDataObjectInDb, TKeyOfMetaData
            >(
            IEnumerable<TMetaDataObject> metaDatas,
            TClientObject clientObj,
            Action<TMetaDataObject, TMetaDataObjectInDb> SetPID,
            Guid listIdForDb,
            bool metaDataUseCache = true
            )
        {
            var webCache = GetCache<TClientObject, TClientObjectInDb, TKeyOfClientObject>(typeof(TClientObject));
            // In this path the items are converted afresh on every call and are never put into a
            // metadata cache, so the same field sent twice gives two database objects.
            if (!metaDataUseCache)//special for ModernSitePage 
            {
                List<TMetaDataObjectInDb> allDatasForDb = new List<TMetaDataObjectInDb>(metaDatas.Count());
                foreach (var data in metaDatas)
                {
                    var dataInDb = (TMetaDataObjectInDb)DataConvertToDb.Convert(data);
                    allDatasForDb.Add(dataInDb);
                }
                DbAccess.SaveMetadatas(allDatasForDb, listIdForDb);
                // ModernSitePage is specific case, because ModernSitePage can duplicate,  RP copy has the client object which has the same key.
                // so in this case, don't to save the realtionship between client obj to metadata in db.
                int i = 0;
                foreach (var metaData in metaDatas)
                {
                    // Pairs the items with their database objects by position, so metaDatas must
                    // list the same items in the same order on each pass. Example: the third item
                    // gets the PID of allDatasForDb[2].
                    SetPID(metaData, allDatasForDb[i++]);
                }


                // This owner lookup comes after SaveMetadatas, so an owner that was never added
                // throws only after the metadata is already saved.
                var webInDb = webCache.GetDataForDb(clientObj);
                DbAccess.SaveMetaDatasForClientObject(allDatasForDb, webInDb);
            }
            else
            {
                var metaDataCache = GetCache<TMetaDataObject, TMetaDataObjectInDb, TKeyOfMetaData>(typeof(TMetaDataObject));
                // Holding the metadata cache lock across adding, saving and linking keeps another
                // thread from adding to this cache while these items are in progress.
                lock (metaDataCache.Lock)
                {
                    IEnumerable<TMetaDataObjectInDb> newDatasForDb, allDatasForDb;
                    var allDatas = metaDataCache.AddDatas(metaDatas, out newDatasForDb, out allDatasForDb);

                    var webInDb = webCache.GetDataForDb(clientObj);
                    // Only items new to the cache are saved, but the link call below covers every
                    // input item, including ones cached earlier.
                    DbAccess.SaveMetadatas(newDatasForDb, listIdForDb);
                    // allDatas holds only newly added items, so an input object whose key was
                    // already cached does not get its PID set by this loop.
                    foreach (var data in allDatas)
                    {
                        var dataInDb = metaDataCache.GetDataForDb(data);
                        SetPID?.Invoke(data, dataInDb);
                    }
                    DbAccess.SaveMetaDatasForClientObject(allDatasForDb, webInDb);
                }
            }

        }

        /// <summary>
        /// Follows the same steps as the cached path of AddClientObjectMetaDatas, but for content
        /// types, stored under the web's fixed list id. Field links are converted and saved only
        /// for content types that are new to the cache, and they are never cached.
        /// </summary>
        public void AddWebAvailableContentTypes(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web)
        {
            lock (_contentTypeCache.Lock)
            {
                IEnumerable<ArcContentType> newContentTypeSInDb, allContentTypeInDb;
                var allContentTypes = _contentTypeCache.AddDatas(availableContentTypes, out newContentTypeSInDb, out allContentTypeInDb);
                var webInDB = _webCache.GetDataForDb(web);
                DbAccess.SaveArcContentType(newContentTypeSInDb, SharePointDbContextPool.ListIdForWeb);
                foreach (var contentType in allContentTypes)
                {
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    contentType.PID = contentTypeInDb.PID;
                }
                DbAccess.SaveArcWebAvailableContentType(allContentTypeInDb, webInDB);
                foreach (var contentType in allContentTypes)
                {
                    var FieldLinkInDbList = new List<ArcFieldLink>();
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    foreach (var FieldLink in contentType.FieldLinks)
                    {
                        FieldLinkInDbList.Add(DataConvertToDb.Convert(FieldLink) as ArcFieldLink);
                    }
                    DbAccess.SaveArcContentTypeFieldLinks(contentTypeInDb, FieldLinkInDbList, SharePointDbContextPool.ListIdForWeb);
                }
            }
        }
        /// <summary>
        /// Differs from AddWebAvailableContentTypes only in linking through SaveArcWebContentType.
        /// </summary>
        public void AddWebContentTypes(IEnumerable<IArcContentType> contentTypes, IArcWeb web)
        {
            lock (_contentTypeCache.Lock)
            {
                IEnumerable<ArcContentType> newContentTypeSInDb, allContentTypeInDb;
                var allContentTypes = _contentTypeCache.AddDatas(contentTypes, out newContentTypeSInDb, out allContentTypeInDb);
                var webInDB = _webCache.GetDataForDb(web);
                DbAccess.SaveArcContentType(newContentTypeSInDb, SharePointDbContextPool.ListIdForWeb);
                foreach (var contentType in allContentTypes)
                {
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    contentType.PID = contentTypeInDb.PID;
                }
                DbAccess.SaveArcWebContentType(allContentTypeInDb, webInDB);
                foreach (var contentType in allContentTypes)
                {
                    var FieldLinkInDbList = new List<ArcFieldLink>();
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    foreach (var FieldLink in contentType.FieldLinks)
                    {
                        FieldLinkInDbList.Add(DataConvertToDb.Convert(FieldLink) as ArcFieldLink);
                    }
                    DbAccess.SaveArcContentTypeFieldLinks(contentTypeInDb, FieldLinkInDbList, SharePointDbContextPool.ListIdForWeb);
                }
            }
        }

        private void SetIArcContentType(IArcContentType icontentType, ArcContentType contentTypeInDb)
        {
            icontentType.PID = contentTypeInDb.PID;
        }

        /// <summary>
        /// Passes false, so web fields skip the field cache and are saved again on every call.
        /// </summary>
        public void AddWebFields(IEnumerable<IArcField> fields, IArcWeb web)
        {
            AddClientObjectMetaDatas
                        <IArcWeb, ArcWeb, Guid, IArcField, ArcField, Guid>
                        (fields, web, SetIArcFieldPID, SharePointDbContextPool.ListIdForWeb, false);
        }

        private static void SetIArcFolderPID(IArcFolder iArcFolder, ArcFolder arcFolder)
        {
            iArcFolder.PID = arcFolder.PID;
        }

        public void AddWebFolders(IEnumerable<IArcFolder> folders, IArcWeb web)
        {
            // Folders use the folder cache, keyed by UniqueId, so a folder already seen is only
            // linked to the web again and not saved again.
            AddClientObjectMetaDatas
                        <IArcWeb, ArcWeb, Guid, IArcFolder, ArcFolder, Guid>
                        (folders, web, SetIArcFolderPID, SharePointDbContextPool.ListIdForWeb);
        }
        public void AddWebGroups(IEnumerable<IArcGroup> groups, IArcWeb web)
        {
            // Groups are cached and linked like other metadata, and the empty setter leaves the
            // source objects without a PID.
            AddClientObjectMetaDatas
                        <IArcWeb, ArcWeb, Guid, IArcGroup, ArcGroup, int>
                        (groups, web, (iArgGroup, arcGroup) =>
                        {
                            /* The IArcGroup is used as the PM properties directly, so don't need to have pid.*/
                        }, SharePointDbContextPool.ListIdForWeb);

        }

        public void AddWebRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web)
        {
        }

        public void AddWebRoleDefinitions(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web)
        {
            lock (_webRoleDefinitionCache.Lock)
            {
                // Only new role definitions are saved. Nothing links them to the web, but the web
                // lookup still throws NotSupportedException if the web was never added.
                var result = _webRoleDefinitionCache.AddDatas(roleDefinitions, out var newRoleDefInDBs, out var alldefIndbs);
                var webINDB = _webCache.GetDataForDb(web);
                DbAccess.SaveWebRoleDefinitions(newRoleDefInDBs);
            }
        }

        public void AddWebUsers(IEnumerable<IArcUser> users, IArcWeb web)
        {
            AddClientObjectMetaDatas
                        <IArcWeb, ArcWeb, Guid, IArcUser, ArcUser, int>
                        (users, web, (iArcUser, arcUser) =>
                        {
                            /* The IArcUer is used as the PM properties directly, so don't need to have pid.*/
                        }, SharePointDbContextPool.ListIdForWeb);
        }

        #endregion


        #region IArcList

        private static void SetIArcFieldPID(IArcField iArcField, ArcField arcField)
        {
            iArcField.PID = arcField.PID;
        }

        /// <summary>
        /// Like AddWebFields it skips the cache, but it stores the fields under the list's own Id.
        /// </summary>
        public void AddListFields(IEnumerable<IArcField> fields, IArcList list)
        {
            AddClientObjectMetaDatas
                        <IArcList, ArcList, Guid, IArcField, ArcField, Guid>
                        (fields, list, SetIArcFieldPID, list.Id, false);
        }

        /// <summary>
        /// This will save Arclist and the relationship between ArcList and ArcWeb
        /// </summary>
        /// <param name="list"></param>
        /// <param name="parentWeb"></param>
        public void AddArcList(IArcList list, IArcWeb parentWeb)
        {
            // ParentWebPId is read from parentWeb.PID, which AddArcWeb fills in, so the parent web
            // must be added first or the list is saved with whatever PID the web object already
            // holds.
            lock (_listCache.Lock)
            {
                if (_listCache.AddData(list))
                {
                    var ListInDB = _listCache.GetDataForDb(list);
                    ListInDB.ParentWebPId = parentWeb.PID;
                    DbAccess.SaveArcList(_listCache.GetDataForDb(list));
                    list.PID = ListInDB.PID;
                }
            }
        }

        /// <summary>
        /// The content type cache is shared by webs and lists. A ContentTypeId first seen on a web
        /// is not saved again under list.Id, and it gets no field links here; it is only linked to
        /// the list.
        /// </summary>
        public void AddListContentTypes(IEnumerable<IArcContentType> contentTypes, IArcList list)
        {
            lock (_contentTypeCache.Lock)
            {
                IEnumerable<ArcContentType> newContentTypeSInDb, allContentTypeInDb;
                var allContentTypes = _contentTypeCache.AddDatas(contentTypes, out newContentTypeSInDb, out allContentTypeInDb);
                var listInDb = _listCache.GetDataForDb(list);
                DbAccess.SaveArcContentType(newContentTypeSInDb, list.Id);
                foreach (var contentType in allContentTypes) {
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    contentType.PID = contentTypeInDb.PID;
                }
                DbAccess.SaveArcListContentType(allContentTypeInDb,listInDb);
                foreach (var contentType in allContentTypes)
                {
                    var FieldLinkInDbList = new List<ArcFieldLink>();
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    foreach (var FieldLink in contentType.FieldLinks) {
                        FieldLinkInDbList.Add(DataConvertToDb.Convert(FieldLink) as ArcFieldLink);
                    }
                    DbAccess.SaveArcContentTypeFieldLinks(contentTypeInDb, FieldLinkInDbList, list.Id);
                }


            

            }
        }

        public void AddListRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list)
        {
        }


        private static void SetIArcViewPID(IArcView iArcView, ArcView arcView)
        {
            iArcView.PID = arcView.PID;
        }

        public void AddListViews(IEnumerable<IArcView> views, IArcList list)
        {
            // Views are cached by Id, so a view already known is only linked to the list again.
            AddClientObjectMetaDatas
                        <IArcList, ArcList, Guid, IArcView, ArcView, Guid>
                        (views, list, SetIArcViewPID, list.Id);
        }

        #endregion
        public void AddWebListTempates(IEnumerable<IArcListTemplate> listTemplates, IArcWeb web)
        {
            throw new NotImplementedException();
        }

        public void AddWebChangeToken(IArcWeb web)
        {
            // Change tokens bypass every cache and lock, so each call converts and saves a new
            // token.
            var webChangeToken = DataConvertToDb.ConvertToWebChangeToken(web);
            DbAccess.SaveArcWebChangeToken(webChangeToken);
        }

        public void AddListChangeToken(IArcList list)
        {
          
  
        }
    }
}
