/*
 * Wraps the CSOM calls that rebuild a SharePoint list during a restore: creating the list and its
 * fields, views, content types, folders and items, and reading them back. Most methods hand their
 * work to the per-thread context pool, keyed by ParentWebUrl, together with a message format and
 * arguments that name the operation. Objects created inside a callback are captured in a local and
 * returned after the pool call ends. Several methods nest a second
 * SharePointContextPool.ExecuteQuery on the same context. The update methods take a callback that
 * edits an object and reports whether anything changed, so a server round trip happens only when
 * it is needed.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util.Setting;
using EvroZa.Network;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;

namespace EvroZa.Restore
{
    /// <summary>
    /// Holds no state other than the two properties below; every list, view, field or content type
    /// it works on is passed in by the caller.
    /// </summary>
    public class ListServiceNetWorkForRestore : IListServiceNetWorkForRestore
    {
        /// <summary>
        /// Used only in the message text of several calls, never to find the list.
        /// </summary>
        public string ListTitle { get; set; }

        /// <summary>
        /// Key that picks the pooled context in every call that opens its own context, so it must
        /// be set before any method is called.
        /// </summary>
        public UriEx ParentWebUrl { get; set; }

        /// <summary>
        /// Adds a field from schema XML without putting it in the default view (the false argument)
        /// or in any content type. It then saves the list and loads the new field with the shared
        /// field expression, all in one round trip on the context the outer call supplied.
        /// </summary>
        public Field AddFieldToListWithXml(List newList, string schemaXml)
        {
            // Captured by the lambda and assigned only when the inner action runs.
            Field result = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                SharePointContextPool.ExecuteQuery(context, cxt =>
                {
                    result = newList.Fields.AddFieldAsXml(schemaXml, false, AddFieldOptions.AddToNoContentType);
                    newList.Update();
                    cxt.Load(result, LoadQueryExpression.expression_Field);
                    cxt.ExecuteQuery();
                }, "Add field to list [{0}] of web [{1}] with xml internal.", newList.Title, ParentWebUrl);

            }, "Add field to list [{0}] of web [{1}] with xml.", newList.Title, ParentWebUrl);
            return result;
        }

        /// <summary>
        /// The callback edits the view and returns true if anything changed; only then is the view
        /// saved and reloaded, so an unchanged view costs no round trip.
        /// </summary>
        public void UpdateView(View view, Func<View, bool> actionSetViewProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                if (actionSetViewProperties(view))
                {
                    view.Update();
                    context.Load(view);
                    context.ExecuteQuery();
                }

            }, "Update view [{0}] of list [{1}] in web [{2}].", view.Title, ListTitle, ParentWebUrl);
        }

        /// <summary>
        /// DeleteObject only queues the deletion, and ExecuteQuery sends it; newList appears only
        /// in the message.
        /// </summary>
        public void DeleteView(List newList, View viewInServer)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                viewInServer.DeleteObject();
                context.ExecuteQuery();
            }, "Delete view [{0}] of list [{1}] in web [{2}].", viewInServer.Title, newList.Title, ParentWebUrl);
        }

        /// <summary>
        /// Adds the view and loads it with the shared view expression in the same round trip, so
        /// the returned view already carries those properties.
        /// </summary>
        public View AddView(List newList, ViewCreationInformation viewCreateInformation)
        {
            View result = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                result = newList.Views.Add(viewCreateInformation);
                context.Load(result,
                    LoadQueryExpression.expression_View);
                context.ExecuteQuery();
            }, "Add view [{0}] of list [{1}] in web [{2}].", viewCreateInformation.Title, newList.Title, ParentWebUrl);
            return result;
        }

        /// <summary>
        /// Creates the list in an inner call, then reloads it on that same context so the returned
        /// list carries the properties in the list load expression. The reload has to come after
        /// the inner ExecuteQuery because the list exists on the server only from then on.
        /// </summary>
        public List CreateList(Web parentWeb, ListCreationInformation createInformation)
        {
            List result = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                SharePointContextPool.ExecuteQuery(context, c =>
                {
                    result = parentWeb.Lists.Add(createInformation);
                    c.ExecuteQuery();
                }, "Create list [{0}] of web [{1}] in CreateList.", createInformation.Title, ParentWebUrl);
                ReloadList(result, context);
            }, "Create list [{0}] of web [{1}].", createInformation.Title, ParentWebUrl);
            return result;
        }

        /// <summary>
        /// With no context it opens one from the pool by ParentWebUrl; with a context it runs on
        /// that one. This lets callers that are already inside a pool call, such as CreateList and
        /// UpdateListSetting, reload without acquiring another context.
        /// </summary>
        public void ReloadList(List list, ClientContext context = null, bool getById = false)
        {
            if (context == null)
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, ctx =>
                {
                    ctx.Load(list, LoadQueryExpression.expression_List);
                    ctx.ExecuteQuery();
                }, "Reload list [{0}] of web [{1}]", list.Title, ParentWebUrl);
            else
                SharePointContextPool.ExecuteQuery(context, c =>
                {
                    c.Load(list, LoadQueryExpression.expression_List);
                    c.ExecuteQuery();

                }, "Reload list [{0}] of web [{1}]", list.Title, ParentWebUrl);
        }

        /// <summary>
        /// Edits the list through the callback and saves it only if a change is reported, then
        /// reloads it on the same context so the local object's loaded properties match the server.
        /// </summary>
        public void UpdateListSetting(List newList, Func<List, bool> actionSetListProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                // Declared outside the inner call so the outer action can read the callback's
                // answer after the inner call returns.
                bool hasChanged = false;
                SharePointContextPool.ExecuteQuery(context, c =>
                {
                    hasChanged = actionSetListProperties(newList);
                    if (hasChanged)
                    {
                        newList.Update();
                        c.ExecuteQuery();
                    }
                }, "Update list [{0}][{1}] of web [{2}] internal", newList.Title, newList.Id, context.Url);
                if (hasChanged)
                {
                    ReloadList(newList, context, true);
                }
            }, "Update list [{0}][{1}] of web [{2}].", newList.Id, newList.Title, ParentWebUrl);
        }

        /// <summary>
        /// GetByTitle only builds a request, so a missing list shows up as an exception at
        /// ExecuteQuery rather than at the lookup.
        /// </summary>
        public List QueryListByTitle(string title)
        {
            List result = null;
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
                {
                    result = context.Web.Lists.GetByTitle(title);
                    context.Load(result, LoadQueryExpression.expression_List);
                    context.ExecuteQuery();
                }, "Query list [{0}] of web [{1}] by title.", title, ParentWebUrl);

            }
            catch (Exception ex)
            {
                // An exception with this HResult, coming out of the pool call, makes the method
                // return null; any other exception is rethrown unchanged.
                if (ex.HResult == -2146233088)
                {
                    result = null;
                    return result;
                }
                throw;
            }

            return result;
        }

        /// <summary>
        /// Same as QueryListByTitle but looks the list up by id, with the same rule for turning
        /// that one HResult into null.
        /// </summary>
        public List QueryListById(Guid id)
        {
            List result = null;
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
                {
                    result = context.Web.Lists.GetById(id);
                    context.Load(result, LoadQueryExpression.expression_List);
                    context.ExecuteQuery();
                }, "Query list [{0}] of web [{1}] by id.", id, ParentWebUrl);

            }
            catch (Exception ex)
            {
                if (ex.HResult == -2146233088)
                {
                    result = null;
                    return result;
                }
                throw;
            }

            return result;
        }

        /// <summary>
        /// Loads the properties into the object that was passed in and returns that same object.
        /// </summary>
        public List LoadList(List newList)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                context.Load(newList, LoadQueryExpression.expression_List);
                context.ExecuteQuery();
            }, "load list [{0}] of web [{1}].", newList.Title, ParentWebUrl);
            return newList;
        }

        /// <summary>
        /// CanBeDeleted is read from the client object, so it must already be loaded. A field that
        /// can't be deleted is logged as a warning and left in place, without throwing.
        /// </summary>
        public void DeleteField(Field deleteFieldInServer)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                if (deleteFieldInServer.CanBeDeleted)
                {
                    deleteFieldInServer.DeleteObject();
                    context.ExecuteQuery();
                }
                else
                {
                    LogFactory.LogInstance.WriteWarning("Can't delete field {0}.", deleteFieldInServer.InternalName);
                }

            }, "Delete field [{0}] for list of web [{1}].", deleteFieldInServer.InternalName, ParentWebUrl);
        }

        /// <summary>
        /// Reads every item of the list, including items inside folders (Scope RecursiveAll), one
        /// page at a time.
        /// </summary>
        public IEnumerable<ListItem> LoadListItems(List newList)
        {
            List<ListItem> result = new List<ListItem>();
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                // Cleared at the start so that, if the pool runs the action more than once, items
                // from an earlier run aren't kept.
                result.Clear();
                ListItemCollectionPosition position = null;
                // Each pass asks for at most the configured row limit, starting at position. After
                // ExecuteQuery, ListItemCollectionPosition points at the next page, or is null
                // after the last one. Example: with a limit of 100 and 250 items, the loop adds
                // 100, then 100, then 50, and stops.
                while (true)
                {
                    CamlQuery camlQuery = new CamlQuery();
                    camlQuery.ViewXml = string.Format(@"<View Scope='RecursiveAll'>
                            <RowLimit>{0}</RowLimit>
                      </View>", CloudConfig.Instance.SharePointLoadListItemCountInCAML);
                    camlQuery.ListItemCollectionPosition = position;
                    var items = newList.GetItems(camlQuery);
                    // Loading the collection itself fills ListItemCollectionPosition; the
                    // LoadQuery result, with default properties plus the ones chosen for this
                    // list, is what gets added to result.
                    context.Load(items);
                    var itemResult = context.LoadQuery(items.IncludeWithDefaultProperties(LoadQueryExpression.GetListItemProperties(newList)));
                    context.ExecuteQuery();
                    result.AddRange(itemResult);
                    position = items.ListItemCollectionPosition;
                    if (position == null)
                        break;
                }

            }, "Load List [{0}] Listitem of web [{1}]", newList.Title, ParentWebUrl);
            return result;
        }

        /// <summary>
        /// Creates the item in the folder named by FolderUrl, saves it and loads it in a single
        /// round trip.
        /// </summary>
        public ListItem AddListItem(ListItemCreationInformation createListItem, List newList)
        {
            ListItem result = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                result = newList.AddItem(createListItem);
                result.Update();
                context.Load(result);
                context.ExecuteQuery();

            }, "Add listItem to folder [{0}] to list [{1}] of web [{2}].", createListItem.FolderUrl, newList.Title, ParentWebUrl);
            return result;
        }

        /// <summary>
        /// Adds the folder and saves the parent in one round trip; unlike CreateFolder, no property
        /// load is requested for the returned folder.
        /// </summary>
        public Folder AddSubFolder(Folder parentFolder, string serverRelativeUrl, List newList)
        {
            Folder result = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                result = parentFolder.Folders.Add(serverRelativeUrl);
                parentFolder.Update();
                context.ExecuteQuery();

            }, "Add sub folder [{0}] to folder [{1}] to list [{2}] of web [{3}].", serverRelativeUrl, parentFolder.ServerRelativeUrl, newList.Title, ParentWebUrl);
            return result;
        }

        /// <summary>
        /// The item is saved only if the callback reports a change; the same object is returned
        /// either way.
        /// </summary>
        public ListItem UpdateListItem(ListItem listItem, List newList, Func<ListItem, bool> funcSetListItemProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                if (funcSetListItemProperties(listItem))
                {
                    listItem.Update();
                    context.ExecuteQuery();
                }

            }, "update listitem [{0}] to list [{1}] of web [{2}].", listItem.Id, newList.Title, ParentWebUrl);
            return listItem;
        }

        /// <summary>
        /// Follows the same change-gated pattern, and after saving reloads the field with the
        /// shared field expression.
        /// </summary>
        public void UpdateFieldOfList(Field fieldInServer, Func<Field, bool> funcSetFieldProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                if (funcSetFieldProperties(fieldInServer))
                {
                    fieldInServer.Update();
                    context.Load(fieldInServer, LoadQueryExpression.expression_Field);
                    context.ExecuteQuery();
                }
            }, "Update field [{0}] properties for list [{1}] of web [{2}].", fieldInServer.InternalName, ListTitle, ParentWebUrl);
        }

        /// <summary>
        /// Replaces the root folder's UniqueContentTypeOrder with the given ids, which sets which
        /// content types are offered for new items and in what order.
        /// </summary>
        public void UpdateListContentTypeOrder(List newList, List<ContentTypeId> contentTypeIdOfListAfterRestore)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                newList.RootFolder.UniqueContentTypeOrder = contentTypeIdOfListAfterRestore;
                newList.RootFolder.Update();
                context.ExecuteQuery();
            }, "Update content type order for list [{0}] of web [{1}].", ListTitle, ParentWebUrl);
        }

        /// <summary>
        /// Links an existing field to the content type. Update(false) saves the change without
        /// pushing it to content types that inherit from this one, and the new link is loaded in
        /// the same round trip.
        /// </summary>
        public FieldLink AddFieldToContentTypeFieldLink(List newList, ContentType restoreContentType, Field fieldInWebServer)
        {
            FieldLink newFieldLink = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                FieldLinkCreationInformation information = new FieldLinkCreationInformation()
                {
                    Field = fieldInWebServer,
                };
                newFieldLink = restoreContentType.FieldLinks.Add(information);
                restoreContentType.Update(false);
                context.Load(newFieldLink,
                    LoadQueryExpression.expression_FieldLink);
                context.ExecuteQuery();
            }, "Add field link [{0}] to content type [{1}] of list [{2}] in web [{3}].", fieldInWebServer.Title, restoreContentType.Name, ListTitle, ParentWebUrl);
            return newFieldLink;
        }

        /// <summary>
        /// Queues the deletion and sends it; newList appears only in the message.
        /// </summary>
        public void DeleteContentType(List newList, ContentType deleteContentTypeOfListInSeraver)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                deleteContentTypeOfListInSeraver.DeleteObject();
                context.ExecuteQuery();
            }, "Delete contentType [{0}] of list [{1}] in web [{2}].", deleteContentTypeOfListInSeraver.Name, newList.Title, ParentWebUrl);
        }

        /// <summary>
        /// All link deletions are queued and sent together with the content type update in one
        /// ExecuteQuery; an empty id list still saves the content type.
        /// </summary>
        public void RemoveFieldLinksOfContentType(List newList, ContentType restoreContentType, List<Guid> removeFieldIds)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                foreach (Guid removeId in removeFieldIds)
                {
                    restoreContentType.FieldLinks.GetById(removeId).DeleteObject();
                }
                restoreContentType.Update(false);
                context.ExecuteQuery();

            }, "Remove contentType [{0}] field links of list [{1}] in web [{2}].", restoreContentType.Name, newList.Title, ParentWebUrl);
        }

        /// <summary>
        /// The content type is saved with Update(false), not pushed to child content types, and
        /// only when the callback reports a change.
        /// </summary>
        public void UpdateContentType(List newList, ContentType contentTypeInServer, Func<ContentType, bool> actionUpdateContentTypeSetting)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                if (actionUpdateContentTypeSetting(contentTypeInServer))
                {
                    contentTypeInServer.Update(false);
                    context.ExecuteQuery();
                }
            }, "Update content type [{0}] of list [{1}] in web [{2}].", contentTypeInServer.Name, ListTitle, ParentWebUrl);
        }

        /// <summary>
        /// Field link changes are saved through their content type, so contentType must be the one
        /// that owns fieldLinkInServer; Update(false) keeps the change from reaching child content
        /// types.
        /// </summary>
        public void UpdateFieldLinkOfContentType(ContentType contentType, FieldLink fieldLinkInServer, Func<FieldLink, bool> setFieldLinkProperty)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                if (setFieldLinkProperty(fieldLinkInServer))
                {
                    contentType.Update(false);
                    context.ExecuteQuery();
                }
            }, "Update field link [{0}] properties content type [{1}] of list [{2}] in web [{3}].", fieldLinkInServer.Name, contentType.Name, ListTitle, ParentWebUrl);
        }

        /// <summary>
        /// Delegates unchanged, so here too the field is added to no content type and not to the
        /// default view.
        /// </summary>
        public Field AddFieldToListWithXmlForFieldLinkOfContentType(List newList, string schemaXml)
        {
            return AddFieldToListWithXml(newList, schemaXml);
        }

        /// <summary>
        /// Adds a content type that already exists to the list and loads the list-level content
        /// type that the call returns.
        /// </summary>
        public ContentType AddListExistingContentType(List newList, ContentType addingAvailableContentType)
        {
            ContentType result = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                result = newList.ContentTypes.AddExistingContentType(addingAvailableContentType);
                context.Load(result,
                    LoadQueryExpression.expression_ContentType);
                context.ExecuteQuery();
            }, "Add exist content type [{0}] of list [{1}] in web [{2}].", addingAvailableContentType.Name, newList.Title, ParentWebUrl);
            return result;
        }

        /// <summary>
        /// Same change-gated update as UpdateView, except that it returns the view.
        /// </summary>
        public View UpdateViewFields(View view, Func<View, bool> funcSetViewFields)
        {

            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                if (funcSetViewFields(view))
                {
                    view.Update();
                    context.Load(view);
                    context.ExecuteQuery();
                }
            }, "Update view [{0}] of list [{1}] in web [{2}].", view.Title, ListTitle, ParentWebUrl);
            return view;
        }

        /// <summary>
        /// Adds an existing field to the list's fields and loads the list's copy with the shared
        /// field expression.
        /// </summary>
        public Field AddFieldToList(List list, Field availableField)
        {
            Field addedField = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                addedField = list.Fields.Add(availableField);
                context.Load(addedField,
                    LoadQueryExpression.expression_Field);
                context.ExecuteQuery();
            }, "Add field [{0}] to list [{1}] of web [{2}]", availableField.Title, list.Title, ParentWebUrl);
            return addedField;
        }

        /// <summary>
        /// Creates the folder and loads it with the shared folder expression in one round trip; the
        /// message names only the two folders, not the list or web.
        /// </summary>
        public Folder CreateFolder(Folder parentFolder, string addFolderUrl)
        {
            Folder addFolder = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                addFolder = parentFolder.Folders.Add(addFolderUrl);
                context.Load(addFolder,
                    LoadQueryExpression.expression_Folder);
                context.ExecuteQuery();
            }, "Add folder [{0}] to folder [{1}] ", addFolderUrl, parentFolder.ServerRelativeUrl);
            return addFolder;
        }
    }
}
