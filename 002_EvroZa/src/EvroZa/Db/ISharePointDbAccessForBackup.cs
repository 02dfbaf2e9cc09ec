/*
 * Declares the calls a backup run uses to persist SharePoint metadata: webs, lists, content types,
 * fields, views, folders, groups, users, role definitions, list items, item versions, files,
 * attachments and change tokens. Per-list calls identify the list by a Guid, an IArcList or an
 * ArcList record, and the web-level variants take an ArcWeb instead. Separate calls record
 * failures for a site, a list, a list item or a file version. SaveChanges closes a batch for one
 * list id.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Util;
using EvroZa.DbModel;
using EvroZa.Model;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;

namespace EvroZa.Db
{
    public interface ISharePointDbAccessForBackup
    {
        void SaveArcWeb(ArcWeb arcWeb);
        void SaveArcContentType(IEnumerable<ArcContentType> newContentTypesInDb, Guid listId);
        void SaveArcWebContentType(IEnumerable<ArcContentType> newContentTypesInDb, ArcWeb web);
        void SaveArcFields(IEnumerable<ArcField> newFieldsForDb, Guid listId);
        void SaveArcViews(IEnumerable<ArcView> newViewsForDb, Guid listId);
        void SaveArcWebFields(IEnumerable<ArcField> newFieldsForDb, ArcWeb web);
        void SaveArcWebAvailableContentType(IEnumerable<ArcContentType> allContentTypeInDb, ArcWeb web);
        void SaveArcFolders(IEnumerable<ArcFolder> newDatasInDb, Guid listId);
        /// <summary>
        /// Takes the site URL and a raw token string, whereas SaveArcWebChangeToken takes a whole
        /// ArcWebChangeToken record.
        /// </summary>
        void UpdateWebChangeToken(UriEx site, string changeToken);
        void SaveArcWebFolders(IEnumerable<ArcFolder> allDatasInDb, ArcWeb web);
        void SaveArcWebGroups(IEnumerable<ArcGroup> allDatasInDb, ArcWeb web);
        void SaveArcGroups(IEnumerable<ArcGroup> newGroups, Guid listId);
        void SaveArcUsers(IEnumerable<ArcUser> newDatasInDb, Guid listId);
        void SaveArcWebUsers(IEnumerable<ArcUser> allDatasInDb, ArcWeb web);
        /// <summary>
        /// A failed file is identified by its web, list and item together with the file Guid and an
        /// integer version.
        /// </summary>
        void SaveOrUpdateListItemFileFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, 
            Guid fileId, int versionId);
        void SaveWebRoleDefinitions(IEnumerable<ArcWebRoleDefinition> newDatasInDb);
        /// <summary>
        /// Receives both the live list items and the ArcListItem records already in the database,
        /// so both sides are available together.
        /// </summary>
        void SaveArcListItemSettings(IArcList parentList, IEnumerable<IArcListItem> allListItems,
            IEnumerable<ArcListItem> listItemsInDb);
        void SaveArcListFields(IEnumerable<ArcField> allDatasInDb, ArcList arclistInDb);
        void SaveArcList(ArcList arcList);
        void SaveArcListContentType(IEnumerable<ArcContentType> allContentTypeInDb, ArcList arclistInDb);
        /// <summary>
        /// Saves a sequence of item versions, each carrying field values, version number, item id
        /// and file Guid, for one item of one list in one web.
        /// </summary>
        void SaveArcVersionListItems(IEnumerable<IArcVersionListItem> versionListItems, IArcWeb parentWeb,
            IArcList parentList, IArcListItem listItem);
        void SaveArcListView(IEnumerable<ArcView> viewsInDb, ArcList arcListInDb);
        /// <summary>
        /// Generic over the stored metadata type, and scoped to one list by its Guid.
        /// </summary>
        void SaveMetadatas<TMetaDataInDb>(IEnumerable<TMetaDataInDb> metaDatas, Guid listId);
        /// <summary>
        /// Ties the metadata records to a client-object record of a second generic type, rather
        /// than to a list id.
        /// </summary>
        void SaveMetaDatasForClientObject<TMetaDataInDb, TClientObjectInDb>(IEnumerable<TMetaDataInDb> metaDatas,
           TClientObjectInDb clientObjects);        

        void SaveOrUpdateSiteFailed(UriEx site, IArcWeb currentWeb);
        void SaveOrUpdateListFailed(IArcWeb web, IArcList list);
        void SaveOrUpdateListItemFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem);
        /// <summary>
        /// The field links belong to one content-type record, within the list given by its Guid.
        /// </summary>
        void SaveArcContentTypeFieldLinks(ArcContentType contentTypeInDb, List<ArcFieldLink> fieldLinks, Guid listId);

        void SaveArcWebChangeToken(ArcWebChangeToken changeToken);

        void UpdateListItemFolderId(IArcList parentList);
        void DeleteIncompletedItems();
        /// <summary>
        /// When the caller omits isSave, it defaults to true.
        /// </summary>
        void SaveChanges(Guid listId, bool isSave = true);
        /// <summary>
        /// The three dictionaries are keyed by list item id. The file versions are a nested
        /// dictionary per item.
        /// </summary>
        void SaveArcFiles(IArcWeb parentWeb, IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem,
            Dictionary<int, ArcFile> files, Dictionary<int, Dictionary<int, ArcFileVersion>> allFileVersion);
        /// <summary>
        /// Attachments come as one list per list item id, matched to the item records in
        /// itemIdToListItem.
        /// </summary>
        void SaveArcAttachments(IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, List<ArcAttachment>> attachments);
    }
}
