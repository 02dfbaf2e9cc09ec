/*
 * Restores a SharePoint list's content types and their field links from archived database records
 * onto a list on the server. RestoreListContentTypes matches server and database content types by
 * parent content type id, adds missing ones from the parent web's available content types, deletes
 * extras and keeps the rest. It then applies the stored order and copies properties and field
 * links onto each restored content type. The add and keep steps fill shared dictionaries that the
 * order and property steps read, so the steps must run in that sequence, and a second call on the
 * same instance throws on duplicate dictionary keys. The derived class removes field links only
 * when IsNewList is set.
 */
using Pellara.Office365;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.Util.Setting;
using ARCEntity = EvroZa.DbModel;
using LOGHELPER = Pellara.Office365.Log.LogFactory;
using SPE = Microsoft.SharePoint.Client;

namespace EvroZa.Restore
{
    public class RestoreListContentType
    {
        /// <summary>
        /// Database content types of the list, loaded once in the constructor; they size the
        /// dictionaries below and drive the comparison in RestoreListContentTypes.
        /// </summary>
        IEnumerable<ARCEntity.ArcContentType> ContentTypesOfListInDb;
        /// <summary>
        /// Parent content type id to server content type, filled by RestoreNewContentTypes and
        /// ExistContentType; UpdateContentTypesProperties iterates it, so deleted or failed content
        /// types never get property updates.
        /// </summary>
        Dictionary<string, SPE.ContentType> DictParentContentTypeId2ContentTypeForRestore;
        /// <summary>
        /// Filled through AddToNeedUpdateContentTypes with the same keys and values as the
        /// dictionary above.
        /// </summary>
        Dictionary<string, SPE.ContentType> DictParentContentTypeId2ContentTypeForRestoreNeedUpdateProperties = new Dictionary<string, SPE.ContentType>();
        /// <summary>
        /// Keyed by the database ContentTypeId rather than the parent id, because the list's stored
        /// ContentTypeOrder lists those ids; the values carry the server ids used for reordering,
        /// and the map is returned to the caller.
        /// </summary>
        Dictionary<string, SPE.ContentType> DictDbContentTypeIdToNewContentType;

        /// <summary>
        /// The constructor already queries the database, so dbAccess and listInDb must be usable at
        /// construction time; Count() enumerates the loaded sequence only to presize the
        /// dictionaries.
        /// </summary>
        public RestoreListContentType(SPE.List currentList,
                                            ARCEntity.ArcList listInDb,
                                            ARCEntity.ArcWeb parentWeb,
                                            EvroZa.Db.ISharePointDbAccessForRestore dbAccess,
                                            IListServiceNetWorkForRestore listService)
        {
            CurrentListInServer = currentList;
            ListInDb = listInDb;
            DbAccess = dbAccess;
            ParentWeb = parentWeb;
            ListServiceNetWork = listService;

            //get ContentType Of List From Db.
            ContentTypesOfListInDb = DbAccess.GetListContentTypesWithOrder(listInDb.Id, ListInDb.PID);

            DictParentContentTypeId2ContentTypeForRestore = new Dictionary<string, SPE.ContentType>(ContentTypesOfListInDb.Count());
            DictDbContentTypeIdToNewContentType = new Dictionary<string, SPE.ContentType>(ContentTypesOfListInDb.Count());

            NewFields = new HashSet<System.Guid>();
        }

        public EvroZa.Db.ISharePointDbAccessForRestore DbAccess { get; set; }
        public IListServiceNetWorkForRestore ListServiceNetWork { get; set; }

        public Microsoft.SharePoint.Client.List CurrentListInServer { get; set; }
        public ARCEntity.ArcList ListInDb { get; set; }
        public ARCEntity.ArcWeb ParentWeb { get; set; }

        /// <summary>
        /// Set by the caller; among the code here, only the derived class reads it, to decide
        /// whether field links may be removed.
        /// </summary>
        public bool IsNewList { get; set; }

        /// <summary>
        /// Ids of fields created on the list from stored schema XML while restoring field links,
        /// collected across all content types of this restore.
        /// </summary>
        public HashSet<System.Guid> NewFields { get; internal set; }

        /// <summary>
        /// Restore new content type. add to server
        /// </summary>
        /// <param name="addContentTypeParentIds"></param>
        /// <param name="dictId2ContentTypeOfWebInServer"></param>
        /// <param name="dictParentContentTypeIds2ContentTypeOfListInDb"></param>
        /// <param name="dictId2ContentTypeOfWebInDb"></param>
        private void RestoreNewContentTypes(List<string> addContentTypeParentIds, Dictionary<string, SPE.ContentType> dictId2ContentTypeOfWebInServer,
            Dictionary<string, ARCEntity.ArcContentType> dictParentContentTypeIds2ContentTypeOfListInDb,
            Dictionary<string, ARCEntity.ArcContentType> dictId2ContentTypeOfWebInDb)
        {
            // Each id is a parent content type that the database list has and the server list
            // lacks; there are three outcomes: add from the web, warn and skip, or throw.
            foreach (var parentContentTypeId in addContentTypeParentIds)
            {
                SPE.ContentType webContentTypeInServer = null;
                // Only content types the server web offers can be attached; the server content
                // type found here becomes the list's new child content type.
                if (dictId2ContentTypeOfWebInServer.TryGetValue(parentContentTypeId, out webContentTypeInServer))
                {
                    var contentTypeForRestore = ListServiceNetWork.AddListExistingContentType(CurrentListInServer, webContentTypeInServer);
                    // A null result means the add failed; the id is skipped, so it is neither
                    // reordered nor updated later.
                    if (contentTypeForRestore == null)
                    {
                        // The indexer throws KeyNotFoundException if the parent id is not among
                        // the database list's content types.
                        var contentTypeInDb = dictParentContentTypeIds2ContentTypeOfListInDb[parentContentTypeId];
                        LOGHELPER.LogInstance.WriteWarning("Can't add available contenttype [{0}] of web [{1}] to list content type [{2}] on server", parentContentTypeId, ParentWeb.Id, contentTypeInDb.Name);
                        continue;
                    }

                    DictParentContentTypeId2ContentTypeForRestore.Add(parentContentTypeId, contentTypeForRestore);
                    // Registered under the database ContentTypeId so UpdateContentTypeOrders can
                    // map stored order tokens to the new server content type.
                    DictDbContentTypeIdToNewContentType.Add(dictParentContentTypeIds2ContentTypeOfListInDb[parentContentTypeId].ContentTypeId, contentTypeForRestore);
                    AddToNeedUpdateContentTypes(true, parentContentTypeId, contentTypeForRestore);
                }
                else if (dictId2ContentTypeOfWebInDb.ContainsKey(parentContentTypeId))
                {
                    // The database knows the content type on the web, but the server web lacks it;
                    // this is logged and skipped rather than treated as fatal.
                    LOGHELPER.LogInstance.WriteWarning("Can't find available contenttype [{0}] of web [{1}] in server. now we not support restore site. so can't restore list content type", parentContentTypeId, ParentWeb.Id);
                }
                else
                {
                    // Unknown both on the server web and in the database web: the whole restore
                    // stops here, and later ids in the list are not processed.
                    string ex = string.Format("Can't find available contenttype [{0}] of web [{1}] in server. so can't restore list content type", parentContentTypeId, ParentWeb.Id);
                    throw new System.Exception(ex);
                }
            }

            return;
        }

        /// <summary>
        /// delete contentType not in dbtable
        /// </summary>
        /// <param name="removeContentTypeParentIds"></param>
        /// <param name="dictParentContentTypeIds2ContentTypeOfListInServer"></param>
        private void DeleteContentType(List<string> removeContentTypeParentIds, Dictionary<string, SPE.ContentType> dictParentContentTypeIds2ContentTypeOfListInServer)
        {
            // Each id must be present in the server dictionary or the indexer throws; the id's
            // content type is removed from the server list.
            foreach (var parentContentTypeId in removeContentTypeParentIds)
            {
                var contentTypeInServer = dictParentContentTypeIds2ContentTypeOfListInServer[parentContentTypeId];
                ListServiceNetWork.DeleteContentType(CurrentListInServer, contentTypeInServer);
            }
        }

        /// <summary>
        /// exist contenttype.
        /// </summary>
        /// <param name="existContentTypeParentIds"></param>
        /// <param name="dictParentContentTypeIds2ContentTypeOfListInServer"></param>
        /// <param name="dictParentContentTypeIds2ContentTypeOfListInDb"></param>
        private void ExistContentType(List<string> existContentTypeParentIds, Dictionary<string, SPE.ContentType> dictParentContentTypeIds2ContentTypeOfListInServer, Dictionary<string, ARCEntity.ArcContentType> dictParentContentTypeIds2ContentTypeOfListInDb)
        {
            // Content types present on both sides are reused as they are on the server and
            // registered in all three dictionaries, like newly added ones.
            foreach (var parentContentTypeId in existContentTypeParentIds)
            {
                DictParentContentTypeId2ContentTypeForRestore.Add(parentContentTypeId, dictParentContentTypeIds2ContentTypeOfListInServer[parentContentTypeId]);
                AddToNeedUpdateContentTypes(false, parentContentTypeId, dictParentContentTypeIds2ContentTypeOfListInServer[parentContentTypeId]);

                DictDbContentTypeIdToNewContentType.Add(dictParentContentTypeIds2ContentTypeOfListInDb[parentContentTypeId].ContentTypeId, dictParentContentTypeIds2ContentTypeOfListInServer[parentContentTypeId]);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same parent id is registered twice.
        /// </summary>
        protected void AddToNeedUpdateContentTypes(bool isNew, string existParentContentTypeId, SPE.ContentType contentType)
        {
            DictParentContentTypeId2ContentTypeForRestoreNeedUpdateProperties.Add(existParentContentTypeId, contentType);
        }

        /// <summary>
        /// update conentType order.
        /// </summary>
        private void UpdateContentTypeOrders()
        {
            // Example: ContentTypeOrder "A;;B;C" splits into A, B, C because empty entries are
            // dropped; if B was deleted or failed to add, only the server ids of A and C are sent.
            // A null ContentTypeOrder would throw on Split.
            List<SPE.ContentTypeId> contentTypeIdsOrder = new List<SPE.ContentTypeId>(ContentTypesOfListInDb.Count());
            var idsString = ListInDb.ContentTypeOrder;
            foreach (var id in idsString.Split(";".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries))
            {
                SPE.ContentType newContentType;
                if (DictDbContentTypeIdToNewContentType.TryGetValue(id, out newContentType))
                {
                    contentTypeIdsOrder.Add(newContentType.Id);
                }
            }

            ListServiceNetWork.UpdateListContentTypeOrder(CurrentListInServer, contentTypeIdsOrder);
        }

        /// <summary>
        /// restore list content type
        /// </summary>
        /// <param name="parentWebInServer"></param>
        public Dictionary<string, SPE.ContentType> RestoreListContentTypes(SPE.Web parentWebInServer)
        {
            //get current exist content in sharepoint server.
            var existContentTypeParent_To_ContentTypeInServer = CurrentListInServer.ContentTypes.Dic_ConvertToDictionary(c => c.Parent.Id.StringValue);
            // Both sides are keyed by parent content type id, since a list content type gets its
            // own id on the server; a shared parent is what links a server entry to its database
            // record.
            var existContentTypeParent_To_ContentTypeInDb = ContentTypesOfListInDb.Dic_ConvertToDictionary(c => c.ParentContentTypeId);

            //construct data source.
            var contentTypeParentIdsInDb = ContentTypesOfListInDb.Select(m => m.ParentContentTypeId);

            //get content type in available for server.
            var contentTypeOfListId2ContentTypeOfWebInServer = parentWebInServer.AvailableContentTypes.Dic_ConvertToDictionary(c => c.Id.StringValue);
            //get content type in available for db.
            var contentTypeOfListId2ContentTypeOfWebInDb = DbAccess.GetWebAvailableContentTypesWithOrder(ParentWeb.PID).Dic_ConvertToDictionary(c => c.ContentTypeId);

            //add not exist content types to list.
            Pellara.Office365.CollectionUtil.Dic_CompareTwoDictionary(existContentTypeParent_To_ContentTypeInServer, contentTypeParentIdsInDb, out List<string> existItemIds, out List<string> addListItemIds, out List<string> deleteItemIds);

            //when empty skip.
            RestoreNewContentTypes(addListItemIds, contentTypeOfListId2ContentTypeOfWebInServer, existContentTypeParent_To_ContentTypeInDb, contentTypeOfListId2ContentTypeOfWebInDb);

            //when empty skip.
            DeleteContentType(deleteItemIds, existContentTypeParent_To_ContentTypeInServer);

            //when empty skip.
            ExistContentType(existItemIds, existContentTypeParent_To_ContentTypeInServer, existContentTypeParent_To_ContentTypeInDb);

            //Update ContentTypeOrder.
            UpdateContentTypeOrders();

            //Update Content type properties
            UpdateContentTypesProperties(parentWebInServer, existContentTypeParent_To_ContentTypeInDb);

            // Holds only content types that were kept or successfully added, keyed by their
            // database ContentTypeId.
            return DictDbContentTypeIdToNewContentType;
        }

        private void UpdateContentTypesProperties(SPE.Web parentWebInServer, Dictionary<string, ARCEntity.ArcContentType> dictParentContentTypeIds2ContentTypeOfListInDb)
        {
            // The list is reloaded before use, and the reloaded object replaces
            // CurrentListInServer for all later steps, including its Title and Fields.
            CurrentListInServer = ListServiceNetWork.LoadList(CurrentListInServer);
            // Database fields of the list are loaded once and shared by every content type;
            // newFieldsDic likewise lets a field created for one content type be reused by the
            // next instead of being created twice.
            var fieldOfListInDbDic = DbAccess.GetListFields(ListInDb.Id, ListInDb.PID).Dic_ConvertToDictionary(f => f.Id);
            var newFieldsDic = new Dictionary<System.Guid, SPE.Field>();

            foreach (var item in DictParentContentTypeId2ContentTypeForRestore)
            {
                // Every key here came from the database parent ids, so this lookup is expected to
                // succeed.
                ARCEntity.ArcContentType contentTypeInDb = dictParentContentTypeIds2ContentTypeOfListInDb[item.Key];
                SPE.ContentType contentTypeInServer = item.Value;
                // A content type sealed in the database is skipped entirely, including its field
                // links; only a true value counts as sealed.
                if (contentTypeInDb.Sealed == true)
                {
                    LOGHELPER.LogInstance.WriteWarning($"ContentType [{contentTypeInDb.Name}] of List [{CurrentListInServer.Title}] in web [{parentWebInServer.Url}] in db is Sealed, can't update ContentType");
                    continue;
                }
                // The same skip applies when the server copy is sealed, so a sealed content type
                // on either side is left as it is.
                if(contentTypeInServer.Sealed == true)
                {
                    LOGHELPER.LogInstance.WriteWarning($"ContentType [{contentTypeInDb.Name}] of List [{CurrentListInServer.Title}] in web [{parentWebInServer.Url}] in Server is Sealed, can't update ContentType");
                    continue;
                }

                RestoreEachContentType(contentTypeInServer, contentTypeInDb, parentWebInServer, fieldOfListInDbDic, ref newFieldsDic);
            }
        }

        /// <summary>
        /// Properties are applied first through the update callback, then field links are added,
        /// removed and updated.
        /// </summary>
        private void RestoreEachContentType(
            SPE.ContentType contentTypeInServer,
            ARCEntity.ArcContentType contentTypeInDb,
            SPE.Web parentWebInServer,
            Dictionary<System.Guid, ARCEntity.ArcField> fieldOfListInDbDic,
            ref Dictionary<System.Guid, SPE.Field> newFieldsDic)
        {
            ListServiceNetWork.UpdateContentType(CurrentListInServer, contentTypeInServer,
                   cs => SetContentTypeProperties(cs, contentTypeInDb));
            RestoreContentTypeFieldLink(contentTypeInServer, contentTypeInDb,
                parentWebInServer, fieldOfListInDbDic, ref newFieldsDic);
        }

        /// <summary>
        /// The non-short-circuit | makes every Compare call run, so each of the seven properties
        /// gets its chance to be copied even after an earlier one reported a change; the leading
        /// false only seeds the chain.
        /// </summary>
        private bool SetContentTypeProperties(SPE.ContentType contentTypeInServer, ARCEntity.ArcContentType contentTypeInDb)
        {
            bool changed = false;
            return changed
            | Pellara.Office365.Util.CompareUtil.Compare(contentTypeInServer.Sealed, contentTypeInDb.Sealed, () => { contentTypeInServer.Sealed = contentTypeInDb.Sealed; })
            | Pellara.Office365.Util.CompareUtil.Compare(contentTypeInServer.ReadOnly, contentTypeInDb.ReadOnly, () => { contentTypeInServer.ReadOnly = contentTypeInDb.ReadOnly; })
            | Pellara.Office365.Util.CompareUtil.Compare(contentTypeInServer.Name, contentTypeInDb.Name, () => { contentTypeInServer.Name = contentTypeInDb.Name; })
            | Pellara.Office365.Util.CompareUtil.Compare(contentTypeInServer.JSLink, contentTypeInDb.JSLink, () => { contentTypeInServer.JSLink = contentTypeInDb.JSLink; })
            | Pellara.Office365.Util.CompareUtil.Compare(contentTypeInServer.Group, contentTypeInDb.Group, () => { contentTypeInServer.Group = contentTypeInDb.Group; })
            | Pellara.Office365.Util.CompareUtil.Compare(contentTypeInServer.Description, contentTypeInDb.Description, () => { contentTypeInServer.Description = contentTypeInDb.Description; })
            | Pellara.Office365.Util.CompareUtil.Compare(contentTypeInServer.Hidden, contentTypeInDb.Hidden, () => { contentTypeInServer.Hidden = contentTypeInDb.Hidden; })
            ;
        }

        /// <summary>
        /// Field links are matched by field id between the server content type and the database
        /// records of this content type, selected by list id and the content type's PID.
        /// </summary>
        private void RestoreContentTypeFieldLink(SPE.ContentType restoreContentType, ARCEntity.ArcContentType contentTypeOfListInDb, SPE.Web parentWebInServer,
            Dictionary<System.Guid, ARCEntity.ArcField> fieldOfListInDbDic,
            ref Dictionary<System.Guid, SPE.Field> newFieldsDic)
        {
            //field links of contenttype In current exist in server.
            var fieldLinksOfContentTypeInServer = restoreContentType.FieldLinks;
            //field  links data of contenttype In db.
            var fieldLinksOfContentTypeInDb = DbAccess.GetContentTypeFieldLinks(ListInDb.Id, contentTypeOfListInDb.PID);

            //get compare result between exist field Link and db.
            var existFieldLinksDic = fieldLinksOfContentTypeInServer.Dic_ConvertToDictionary(f => f.Id);

            // Produces ids on both sides (kept), ids only in the database (to add) and ids only on
            // the server (to remove).
            Pellara.Office365.CollectionUtil.Dic_CompareTwoDictionary(existFieldLinksDic, fieldLinksOfContentTypeInDb.Select(m => m.Id), out List<System.Guid> existItemIds, out List<System.Guid> addItemIds, out List<System.Guid> deleteItemIds);

            //get server fields from  server web and list
            var fieldsFromWebInServerDic = parentWebInServer.Fields.Dic_ConvertToDictionary(f => f.Id);
            // Three server sources are loaded once per content type so each added id can be
            // resolved without another request.
            var fieldsFromWebAvaliableInServerDic = parentWebInServer.AvailableFields.Dic_ConvertToDictionary(f => f.Id);
            var fieldsFromListInServerDic = CurrentListInServer.Fields.Dic_ConvertToDictionary(f => f.Id);

            //sort after add field.
            List<SPE.FieldLink> addedOrder = new List<SPE.FieldLink>();
            //add new fieldlink to content type.
            foreach (var addItemId in addItemIds)
            { //must from server field to set Group and other Properties
                SPE.Field field = null;
                // Lookup order matters: fields created earlier in this restore win, then list
                // fields, then the web's available fields, then the web's own fields; the first
                // hit is linked.
                if (newFieldsDic.TryGetValue(addItemId, out field)
                    || fieldsFromListInServerDic.TryGetValue(addItemId, out field)
                    || fieldsFromWebAvaliableInServerDic.TryGetValue(addItemId, out field)
                    || fieldsFromWebInServerDic.TryGetValue(addItemId, out field)
                    )
                {
                    SPE.FieldLink fieldLink1 = ListServiceNetWork.AddFieldToContentTypeFieldLink(CurrentListInServer, restoreContentType, field);
                    addedOrder.Add(fieldLink1);
                }
                else
                {
                    ARCEntity.ArcField fieldInDb;
                    if (fieldOfListInDbDic.TryGetValue(addItemId, out fieldInDb))
                    {
                        SPE.FieldLink fieldLink;
                        // When no server field exists, the field is created on the list from its
                        // stored schema XML and linked to the content type in one step.
                        var addField = AddFieldForFieldLinkToContentType(CurrentListInServer, restoreContentType, fieldInDb, out fieldLink);
                        if(addField!=null)
                        {
                            // Add cannot collide here, because this branch runs only after
                            // newFieldsDic had no entry for the id.
                            newFieldsDic.Add(addField.Id, addField);
                            NewFields.Add(addField.Id);
                            addedOrder.Add(fieldLink);
                        }
                        else
                        {
                            // Creation failed, so the content type is left without this link and
                            // it is not included in the property updates.
                            LOGHELPER.LogInstance.WriteWarning("Can't add the field [{0}] of the content type [{1}][{2}] in list [{3}][{4}] of web [{5}][{6}].", addItemId.ToString(),
                                contentTypeOfListInDb.Name, contentTypeOfListInDb.ContentTypeId, CurrentListInServer.Title, CurrentListInServer.Id, parentWebInServer.Title, parentWebInServer.Id);
                        }
                    }
                    else
                    {
                        // The id is neither on the server nor among the database list's fields, so
                        // nothing can be created; only a warning is written.
                        LOGHELPER.LogInstance.WriteWarning("Can't add the field [{0}] of the content type [{1}][{2}] in list [{3}][{4}] of web [{5}][{6}], not found the id in Db.", addItemId.ToString(),
                           contentTypeOfListInDb.Name, contentTypeOfListInDb.ContentTypeId, CurrentListInServer.Title, CurrentListInServer.Id, parentWebInServer.Title, parentWebInServer.Id);

                    }
                }
            }

            //remove delete fieldlink from content type
            RemoveFieldLinksFromContentType(restoreContentType, deleteItemIds);

            // Kept links are appended after the added ones; the list only decides which links get
            // property updates and in what order, while removed links are never included.
            foreach (var existItem in existItemIds)
            {
                addedOrder.Add(existFieldLinksDic[existItem]);
            }
            UpdateFieldLinksOfContentType(restoreContentType, addedOrder, fieldLinksOfContentTypeInDb);
        }

        /// <summary>
        /// Extension point: the base version removes every link that has no database record.
        /// </summary>
        protected virtual void RemoveFieldLinksFromContentType(SPE.ContentType restoreContentType, List<System.Guid> removeFieldIds)
        {
            ListServiceNetWork.RemoveFieldLinksOfContentType(CurrentListInServer, restoreContentType, removeFieldIds);
        }
        /// <summary>
        /// Every link passed in must have an Id present in the database field links, or the
        /// dictionary indexer throws inside the update callback.
        /// </summary>
        private void UpdateFieldLinksOfContentType(SPE.ContentType contentType, List<SPE.FieldLink> allFieldLinks, IEnumerable<ARCEntity.ArcFieldLink> fieldLinksInDb)
        {
            var fieldLinkInDbDic = fieldLinksInDb.Dic_ConvertToDictionary(f => f.Id);

            foreach (var fieldLink in allFieldLinks)
            {
                ListServiceNetWork.UpdateFieldLinkOfContentType(contentType, fieldLink, link => SetFieldLinkProperties(link, fieldLinkInDbDic[link.Id]));
            }
        }

        private bool SetFieldLinkProperties(SPE.FieldLink fieldLinkInServer, ARCEntity.ArcFieldLink fieldLinkInDb)
        {
            bool changed = false;
            // When the configuration marks a local SharePoint server, DisplayName, ReadOnly and
            // ShowInDisplayForm are not compared; Hidden and Required are compared in both cases.
            if (!CloudConfig.Instance.SharePointLocalServer)
            {
                changed |= Pellara.Office365.Util.CompareUtil.Compare(fieldLinkInServer.DisplayName, fieldLinkInDb.DisplayName, () => { fieldLinkInServer.DisplayName = fieldLinkInDb.DisplayName; });
                changed |= Pellara.Office365.Util.CompareUtil.Compare(fieldLinkInServer.ReadOnly, fieldLinkInDb.ReadOnly, () => { fieldLinkInServer.ReadOnly = fieldLinkInDb.ReadOnly; });
                changed |= Pellara.Office365.Util.CompareUtil.Compare(fieldLinkInServer.ShowInDisplayForm, fieldLinkInDb.ShowInDisplayForm, () => { fieldLinkInServer.ShowInDisplayForm = fieldLinkInDb.ShowInDisplayForm; });
            }
            changed |= Pellara.Office365.Util.CompareUtil.Compare(fieldLinkInServer.Hidden, fieldLinkInDb.Hidden, () => { fieldLinkInServer.Hidden = fieldLinkInDb.Hidden; });
            changed |= Pellara.Office365.Util.CompareUtil.Compare(fieldLinkInServer.Required, fieldLinkInDb.Required, () => { fieldLinkInServer.Required = fieldLinkInDb.Required; });
            // |= runs every Compare call, so one reported change does not skip the remaining
            // properties.
            return changed;
        }

        /// <summary>
        /// Creates the list field from the stored XML, then links it to the content type; the
        /// caller treats a null field as failure and logs it.
        /// </summary>
        private SPE.Field AddFieldForFieldLinkToContentType(SPE.List newList, SPE.ContentType restoreContentType, ARCEntity.ArcField addFieldOfDb, out SPE.FieldLink fieldLink)
        {
            var field = ListServiceNetWork.AddFieldToListWithXmlForFieldLinkOfContentType(newList, addFieldOfDb.SchemaXmlWithResourceTokens);
            fieldLink = ListServiceNetWork.AddFieldToContentTypeFieldLink(newList, restoreContentType, field);
            return field;
        }
    }

    /// <summary>
    /// Does not remove field links from content types of an existing list.
    /// </summary>
    public class RestoreListContentTypeWithoutChangeExist : RestoreListContentType
    {
        /// <summary>
        /// Passes all arguments to the base constructor unchanged, so the database content types
        /// are loaded just as in the base class.
        /// </summary>
        public RestoreListContentTypeWithoutChangeExist(SPE.List currentList,
                                            ARCEntity.ArcList listInDb,
                                            ARCEntity.ArcWeb parentWeb,
                                            EvroZa.Db.ISharePointDbAccessForRestore dbAccess,
                                            IListServiceNetWorkForRestore listService) : base(currentList, listInDb, parentWeb, dbAccess, listService)
        {
        }

        /// <summary>
        /// For an existing list, links that lack a database record stay on the content type; they
        /// are also absent from the property-update list, so they remain exactly as found.
        /// </summary>
        protected override void RemoveFieldLinksFromContentType(SPE.ContentType restoreContentType, List<System.Guid> removeFieldIds)
        {
            if (IsNewList)
            {
                base.RemoveFieldLinksFromContentType(restoreContentType, removeFieldIds);
            }
            //else do nothing.
        }
    }
}
