/*
 * Declares the SharePoint operations a list restore performs. It can create, load, look up and
 * reload a list, and add, update and delete the list's fields, views, content types and field
 * links. It can also create folders and add or update list items. The list title and parent web
 * URL are settable. The update methods take a callback that sets properties on the server object
 * and returns a bool.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Util;
using Pellara.Office365.Exchange.Util;
using EvroZa.Util;

namespace EvroZa.Restore
{
    public interface IListServiceNetWorkForRestore
    {
        string ListTitle { get; set; }
        UriEx ParentWebUrl { get; set; }

        /// <summary>
        /// Links a field already on the server into a content type of the new list, and returns the
        /// resulting FieldLink.
        /// </summary>
        FieldLink AddFieldToContentTypeFieldLink(List newList,
            ContentType restoreContentType, Field fieldInServer);

        Field AddFieldToListWithXml(List newList, string schemaXml);

        /// <summary>
        /// Adds a field from schema XML; this variant is meant for fields that a content type's
        /// field link needs.
        /// </summary>
        Field AddFieldToListWithXmlForFieldLinkOfContentType(List newList, string schemaXml);

        Folder AddSubFolder(Folder parentFolder, string serverRelativeUrl, List newList);

        ContentType AddListExistingContentType(List newList, ContentType addingAvailableContentType);

        View AddView(List newList, ViewCreationInformation viewCreateInformation);

        List CreateList(Web parentWeb, ListCreationInformation createInformation);

        void DeleteContentType(List newList, ContentType deleteContentTypeOfListInSeraver);

        void DeleteField(Field deleteFieldInServer);

        void DeleteView(List newList, View viewInServer);

        List LoadList(List newList);

        IEnumerable<ListItem> LoadListItems(List newList);

        /// <summary>
        /// Field links to remove are named by the Guids of their fields.
        /// </summary>
        void RemoveFieldLinksOfContentType(List newList, ContentType restoreContentType, List<Guid> removeFieldIds);

        void UpdateContentType(List newList, ContentType contentTypeInServer,
            Func<ContentType, bool> actionUpdateContentTypeSetting);

        /// <summary>
        /// The callback receives the server field link and sets its properties.
        /// </summary>
        void UpdateFieldLinkOfContentType(ContentType contentType,
            FieldLink fieldLinkInServer, Func<FieldLink, bool> setFieldLinkProperty);

        void UpdateFieldOfList(Field fieldInServer, Func<Field, bool> funcSetFieldProperties);

        /// <summary>
        /// Takes the content-type ids in the order the list should have after restore.
        /// </summary>
        void UpdateListContentTypeOrder(List newList, List<ContentTypeId> contentTypeIdOfListAfterRestore);

        void UpdateListSetting(List newList, Func<List, bool> actionSetListProperties);

        void UpdateView(View view, Func<View, bool> actionSetViewProperties);

        ListItem AddListItem(ListItemCreationInformation createListItem, List newList);

        /// <summary>
        /// Returns the updated ListItem after the callback sets its properties.
        /// </summary>
        ListItem UpdateListItem(ListItem listItem, List newList, Func<ListItem, bool> funcSetListItemProperties);

        /// <summary>
        /// Lists can be looked up either by title or by Guid.
        /// </summary>
        List QueryListByTitle(string title);

        List QueryListById(Guid id);

        /// <summary>
        /// The context defaults to null and getById defaults to false when omitted.
        /// </summary>
        void ReloadList(List list, ClientContext context = null, bool getById = false);

        View UpdateViewFields(View view, Func<View, bool> funcSetViewFields);

        /// <summary>
        /// Adds an existing field to a list and returns the list's Field.
        /// </summary>
        Field AddFieldToList(List list, Field availableField);
        Folder CreateFolder(Folder parentFolder, string addFolderUrl);
    }
}
