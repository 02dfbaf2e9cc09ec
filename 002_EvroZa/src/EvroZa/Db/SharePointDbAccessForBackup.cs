/*
 * Saves backup metadata read from SharePoint into databases reached through the shared
 * SharePointDbContextPool singleton. Web-level rows go to the context obtained with
 * SharePointDbContextPool.ListIdForWeb, and list-level rows go to a context obtained per list id,
 * so the same kind of call can land in different stores depending on which id is passed. Most save
 * methods open a pooled context, wrap their work in UsingTransaction, add entities or run SQLite
 * batch inserts, and set IsSuccess only after every step has returned. Two generic dispatchers
 * route a batch to the matching typed save by its element and owner types, and the failure
 * recorders write a marker row and then remove the partial data through DataAccessForIncrement. A
 * transaction that spans several calls is driven by BeginTransaction, followed by
 * CommitTransaction or RollbackTransaction for the same list id.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Log;
using EvroZa.DbModel;
using EvroZa.Model;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace EvroZa.Db
{
    /// <summary>
    /// Has no fields, and every call fetches its context from the pool, so any state that lasts
    /// between calls, such as open transactions and the counts changed by AddRef and DecRef, lives
    /// in the pooled contexts.
    /// </summary>
    public class SharePointDbAccessForBackup : ISharePointDbAccessForBackup
    {
        /// <summary>
        /// Starts a transaction that is left open after this call returns. AddRef is called before
        /// BeginTransaction, and the matching DecRef is called only in CommitTransaction or
        /// RollbackTransaction, so each call here must be paired with one of those for the same
        /// listId.
        /// </summary>
        public void BeginTransaction(Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                dbContext.AddRef();
                dbContext.BeginTransaction();
            }
        }

        /// <summary>
        /// Flushes pending changes of the pooled context for listId without committing or ending
        /// any transaction; isSave is passed straight through to the context's SaveChanges.
        /// </summary>
        public void SaveChanges(Guid listId, bool isSave = true)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                dbContext.SaveChanges(isSave);
            }
        }

        /// <summary>
        /// Commits first and only then calls DecRef, which balances the AddRef from
        /// BeginTransaction; calling this without an earlier BeginTransaction for the same listId
        /// leaves AddRef and DecRef unbalanced.
        /// </summary>
        public void CommitTransaction(Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                dbContext.CommitTransaction();
                dbContext.DecRef();
            }
        }

        /// <summary>
        /// Same pairing as CommitTransaction but discards the transaction's work; DecRef still
        /// follows, so the reference taken in BeginTransaction is released on this path too.
        /// </summary>
        public void RollbackTransaction(Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                dbContext.RollbackTransaction();
                dbContext.DecRef();
            }
        }
        #region Web

        /// <summary>
        /// Inserts one ArcWeb row into the web-level context inside its own transaction scope; the
        /// catch only rethrows, so any failure reaches the caller unchanged.
        /// </summary>
        public void SaveArcWeb(ArcWeb arcWeb)
        {
            try
            {
                // ListIdForWeb is the pool key for web-level data, and every web-scoped method in
                // this class asks the pool with that same key, whatever list is being processed.
                using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                {
                    using (var disposal = dbContext.UsingTransaction())
                    {
                        dbContext.WebContext.ArcWebs.Add(arcWeb);
                        dbContext.SaveChanges(true);
                        // IsSuccess is set last so it becomes true only when Add and SaveChanges
                        // both returned; if either throws, the disposal object is disposed with
                        // IsSuccess still false. The other save methods follow the same pattern.
                        disposal.IsSuccess = true;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region ArcContentType
        /// <summary>
        /// Adds all content types to the general context for listId and saves them with one
        /// SaveChanges; an empty sequence still runs SaveChanges with nothing to insert.
        /// </summary>
        public void SaveArcContentType(IEnumerable<ArcContentType> arcContentTypes, Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.Context.ArcContentTypes.AddRange(arcContentTypes);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcWebContentType
        /// <summary>
        /// Writes one link row per content type, tying it to arcWeb by both PID and Id and storing
        /// a position so the order of arcContentTypes can be rebuilt later.
        /// </summary>
        public void SaveArcWebContentType(IEnumerable<ArcContentType> arcContentTypes, ArcWeb arcWeb)
        {
            using (ArcSharePointDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        // index starts at 0 and is post-incremented, so three content types get
                        // OrderN 0, 1 and 2 in the order the sequence yields them.
                        int index = 0;
                        foreach (ArcContentType arcContentType in arcContentTypes)
                        {
                            ArcWebContentTypeCollection arcWebContentType = new ArcWebContentTypeCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                ContentTypePId = arcContentType.PID,
                                ContentTypeId = arcContentType.ContentTypeId,
                                OrderN = index++,
                            };
                            dbContext.WebContext.ArcWebContentTypes.Add(arcWebContentType);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcWebAvailableContentType
        /// <summary>
        /// Same layout as SaveArcWebContentType but written to the available-content-types table,
        /// which keeps the web's available set apart from its own content types; OrderN again
        /// counts from 0.
        /// </summary>
        public void SaveArcWebAvailableContentType(IEnumerable<ArcContentType> arcContentTypes, ArcWeb arcWeb)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        int index = 0;
                        foreach (var arcContentType in arcContentTypes)
                        {
                            ArcWebAvailableContentTypeCollection arcWebAvailableContentType = new ArcWebAvailableContentTypeCollection()
                            {
                                WebId = arcWeb.Id,
                                WebPId = arcWeb.PID,
                                ContentTypeId = arcContentType.ContentTypeId,
                                ContentTypePId = arcContentType.PID,
                                OrderN = index++,
                            };
                            dbContext.WebContext.ArcWebAvailableContentTypes.Add(arcWebAvailableContentType);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcField
        /// <summary>
        /// Adds the field rows themselves to the context for listId; the link rows that tie fields
        /// to a web or a list are written separately by SaveArcWebFields or SaveArcListFields.
        /// </summary>
        public void SaveArcFields(IEnumerable<ArcField> arcFields, Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.Context.ArcFields.AddRange(arcFields);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcWebFields
        /// <summary>
        /// Builds one ArcWebFieldsCollection per field, pairing the web's PID and Id with the
        /// field's PID and Id as they stand on the passed objects at call time, with OrderN counted
        /// from 0.
        /// </summary>
        public void SaveArcWebFields(IEnumerable<ArcField> arcFields, ArcWeb arcWeb)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        int index = 0;
                        foreach (var arcField in arcFields)
                        {
                            ArcWebFieldsCollection arcWebFields = new ArcWebFieldsCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                FieldPId = arcField.PID,
                                FieldId = arcField.Id,
                                OrderN = index++,
                            };
                            dbContext.WebContext.ArcWebFields.Add(arcWebFields);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcView
        /// <summary>
        /// Views go into the list-level context from GetDbContextForList, whereas fields, content
        /// types and folders routed through SaveMetadatas go into the general context from
        /// GetDbContext.
        /// </summary>
        public void SaveArcViews(IEnumerable<ArcView> newViewsForDb, Guid listId)
        {
            using (ArcSharePointListDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.ListContext.ArcViews.AddRange(newViewsForDb);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcFolder
        /// <summary>
        /// Stores folder rows for listId in the general context with one SaveChanges.
        /// </summary>
        public void SaveArcFolders(IEnumerable<ArcFolder> arcFolders, Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.Context.ArcFolders.AddRange(arcFolders);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcWebFolder
        /// <summary>
        /// Links each folder to arcWeb by the folder's PID and UniqueId; unlike the ordered link
        /// tables, no OrderN is written here.
        /// </summary>
        public void SaveArcWebFolders(IEnumerable<ArcFolder> arcFolders, ArcWeb arcWeb)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        foreach (ArcFolder arcFolder in arcFolders)
                        {
                            ArcWebFolderCollection arcWebFolder = new ArcWebFolderCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                FolderPId = arcFolder.PID,
                                FolderId = arcFolder.UniqueId,
                            };
                            dbContext.WebContext.ArcWebFolders.Add(arcWebFolder);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region arcwebgroup
        /// <summary>
        /// Group links carry only the group's Id, with no group PID or position, and no existence
        /// check is made, so each call adds one link per group even if a matching link is already
        /// stored.
        /// </summary>
        public void SaveArcWebGroups(IEnumerable<ArcGroup> arcGroups, ArcWeb arcWeb)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        foreach (ArcGroup arcGroup in arcGroups)
                        {
                            ArcWebGroupCollection arcWebGroup = new ArcWebGroupCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                GroupId = arcGroup.Id,
                            };
                            dbContext.WebContext.ArcWebGroups.Add(arcWebGroup);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcGroup
        /// <summary>
        /// Inserts only the groups whose Id is not already stored: the incoming Ids are collected,
        /// the database is asked which of them exist, and the rest are added. For input Ids 4, 7
        /// and 9 with 7 already stored, only 4 and 9 are added. Ids repeated within the input
        /// itself are not filtered by this check.
        /// </summary>
        public void SaveArcGroups(IEnumerable<ArcGroup> arcGroups, Guid listId)
        {
            using (ArcSharePointDbContextBase dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        var ids = arcGroups.Select(m => m.Id).ToList();
                        // The Contains over the in-memory list limits the query to the incoming
                        // Ids, and the HashSet makes each membership test in the next step
                        // constant time.
                        var idsInDb = new HashSet<int>(dbContext.Context.ArcGroups.Where(m => ids.Contains(m.Id)).Select(m => m.Id));
                        dbContext.Context.ArcGroups.AddRange(arcGroups.Where(m => !idsInDb.Contains(m.Id)));
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region arcuser
        /// <summary>
        /// Applies the same existing-Id filter as SaveArcGroups to users: for input users 1 and 2
        /// with user 2 already stored, only user 1 is added.
        /// </summary>
        public void SaveArcUsers(IEnumerable<ArcUser> arcUsers, Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        var ids = arcUsers.Select(m => m.Id).ToList();
                        var idsInDb = new HashSet<int>(dbContext.Context.ArcUsers.Where(m => ids.Contains(m.Id)).Select(m => m.Id));
                        dbContext.Context.ArcUsers.AddRange(arcUsers.Where(m => !idsInDb.Contains(m.Id)));
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Adds one link row per user against arcWeb, keyed by the user's Id, in the web-level
        /// context with no existence check.
        /// </summary>
        public void SaveArcWebUsers(IEnumerable<ArcUser> arcUsers, ArcWeb arcWeb)
        {
            using (ArcSharePointDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        foreach (ArcUser arcUser in arcUsers)
                        {
                            ArcWebUserCollection arcWebUser = new ArcWebUserCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                UserId = arcUser.Id,
                            };
                            dbContext.WebContext.ArcWebUsers.Add(arcWebUser);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Role definitions are stored in the web-level context exactly as the caller built them;
        /// no web is passed in, so nothing here ties them to a particular web.
        /// </summary>
        public void SaveWebRoleDefinitions(IEnumerable<ArcWebRoleDefinition> arcWebRoleDefinitions)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebRoleDefinitions.AddRange(arcWebRoleDefinitions);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Splits each incoming item into a separate ArcListItemData row holding its field values,
        /// copies its file URLs onto the matching database item, and then writes both tables by
        /// SQLite batch insert instead of through the change tracker. Incoming and database items
        /// are matched purely by position, so listItemsInDb must hold the same items in the same
        /// order and be at least as long as arcListItems.
        /// </summary>
        public void SaveArcListItemSettingsADO(Model.IArcList arcList,
            IEnumerable<Model.IArcListItem> arcListItems,
                IEnumerable<ArcListItem> listItemsInDb)
        {
            LogFactory.LogInstance.WriteProg("Start SaveArcListItemSettings");
            using (ArcSharePointListDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        // The capacity comes from listItemsInDb because the two sequences are
                        // expected to line up one to one; it only presizes the list.
                        List<ArcListItemData> arcListItemDatasToSave = new List<ArcListItemData>(listItemsInDb.Count());
                        int i = 0;
                        foreach (var arcListItem in arcListItems)
                        {
                            ArcListItemData arcListItemData = new ArcListItemData()
                            {
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                ListItemId = arcListItem.Id,
                                FieldValues = ((IArcListItemEx)arcListItem).FieldValues,
                            };
                            // The field values move into the data row and are cleared on the
                            // source item right after, so later code sees null FieldValues on
                            // every item handled here.
                            arcListItemDatasToSave.Add(arcListItemData);
                            ((IArcListItemEx)arcListItem).FieldValues = null;
                            // The i-th incoming item feeds the i-th database item: with items [A,
                            // B] and rows [rA, rB], rB receives B's RelativeUrl and
                            // RelativeDirUrl. ElementAt throws ArgumentOutOfRangeException when
                            // listItemsInDb runs out first.
                            listItemsInDb.ElementAt(i).FileUrl = ((IArcListItemEx)arcListItem).RelativeUrl;
                            listItemsInDb.ElementAt(i).FileDirUrl = ((IArcListItemEx)arcListItem).RelativeDirUrl;
                            i++;
                        }
                        // Both batch inserts run on the list context's own SQLite connection while
                        // the UsingTransaction scope is open; the list id string is passed with
                        // the table name, and ArcListItemData is written before ArcListItem.
                        SQLiteConnection sqLiteConnection = dbContext.ListContext.Database.Connection as SQLiteConnection;
                        TableInformationForSqlite.BatchInsert<EvroZa.DbModel.ArcListItemData>(sqLiteConnection, "ArcListItemData", arcList.Id.ToString(), arcListItemDatasToSave, true);
                        TableInformationForSqlite.BatchInsert<EvroZa.DbModel.ArcListItem>(sqLiteConnection, "ArcListItem", arcList.Id.ToString(), listItemsInDb, true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            // Reached only when everything above succeeded, because an exception leaves the method
            // before this log line.
            LogFactory.LogInstance.WriteProg("End SaveArcListItemSettings");
        }
        public void SaveArcListItemSettings(Model.IArcList arcList,
            IEnumerable<Model.IArcListItem> arcListItems,
                IEnumerable<ArcListItem> listItemsInDb)
        {
            //This function will call SaveArcListItemSettingsADO
            SaveArcListItemSettingsADO(arcList, arcListItems, listItemsInDb);
        }

        #region ArcList
        /// <summary>
        /// Links each field to arcList by PID and Id in the list-level context keyed by arcList.Id,
        /// with OrderN counted from 0 in enumeration order.
        /// </summary>
        public void SaveArcListFields(IEnumerable<ArcField> arcFields, ArcList arcList)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        int index = 0;
                        foreach (var arcField in arcFields)
                        {
                            ArcListFieldCollection arcListField = new ArcListFieldCollection()
                            {
                                FieldPId = arcField.PID,
                                FieldId = arcField.Id,
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                OrderN = index++,
                            };
                            dbContext.ListContext.ArcListFields.Add(arcListField);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcListView
        /// <summary>
        /// Each view supplies only its Id and PID to a link row that ties it to arcList, with
        /// OrderN counted from 0 in enumeration order.
        /// </summary>
        public void SaveArcListView(IEnumerable<ArcView> viewsInDb, ArcList arcList)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        int index = 0;
                        foreach (var arcView in viewsInDb)
                        {
                            ArcListViewCollection arcListView = new ArcListViewCollection()
                            {
                                ViewId = arcView.Id,
                                ViewPId = arcView.PID,
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                OrderN = index++,
                            };
                            dbContext.ListContext.ArcListViews.Add(arcListView);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region arclist
        /// <summary>
        /// The list row itself goes to the web-level context, while its fields, views and content
        /// types are linked in the list's own context by the neighbouring methods.
        /// </summary>
        public void SaveArcList(ArcList arcList)
        {
            using (ArcSharePointDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcLists.Add(arcList);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcListContentType
        /// <summary>
        /// Content type links for arcList carry the content type's ContentTypeId and PID together
        /// with the list's PID and Id, and OrderN counted from 0.
        /// </summary>
        public void SaveArcListContentType(IEnumerable<ArcContentType> arcContentTypes, ArcList arcList)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        int index = 0;
                        foreach (var arcContentType in arcContentTypes)
                        {
                            ArcListContentTypeCollection arcListContentType = new ArcListContentTypeCollection()
                            {
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                ContentTypePId = arcContentType.PID,
                                ContentTypeId = arcContentType.ContentTypeId,
                                OrderN = index++,
                            };
                            dbContext.ListContext.ArcListContentTypes.Add(arcListContentType);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region save metadata
        /// <summary>
        /// Picks the typed save by testing TMetaData against each model type in a fixed order; the
        /// first type TMetaData can be assigned to wins, and any other type throws
        /// NotSupportedException. For TMetaData = ArcView, the ArcField and ArcContentType tests
        /// fail and SaveArcViews receives the batch.
        /// </summary>
        public void SaveMetadatas<TMetaData>(IEnumerable<TMetaData> metaDatas, Guid listId)
        {
            if (typeof(ArcField).IsAssignableFrom(typeof(TMetaData)))
            {
                // The type test above means IEnumerable covariance lets this cast succeed, so a
                // non-null input reaches SaveArcFields as non-null; the later branches rely on the
                // same reasoning.
                SaveArcFields(metaDatas as IEnumerable<ArcField>, listId);
            }
            else if (typeof(ArcContentType).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcContentType(metaDatas as IEnumerable<ArcContentType>, listId);
            }
            else if (typeof(ArcView).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcViews(metaDatas as IEnumerable<ArcView>, listId);
            }
            else if (typeof(ArcFolder).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcFolders(metaDatas as IEnumerable<ArcFolder>, listId);
            }
            else if (typeof(ArcGroup).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcGroups(metaDatas as IEnumerable<ArcGroup>, listId);
            }
            else if (typeof(ArcUser).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcUsers(metaDatas as IEnumerable<ArcUser>, listId);
            }
            else
            {
                throw new NotSupportedException();
            }
        }
        #endregion

        #region save meta for client object
        /// <summary>
        /// Two-level dispatch: the owner type chooses between web links and list links, then the
        /// element type chooses the table. Webs accept fields, content types, folders, users and
        /// groups; lists accept fields, content types and views; every other pairing throws
        /// NotSupportedException. For example, TMetaDataInDb = ArcFolder with TClientObjectInDb =
        /// ArcList throws, because the list branch has no folder case.
        /// </summary>
        public void SaveMetaDatasForClientObject<TMetaDataInDb, TClientObjectInDb>(IEnumerable<TMetaDataInDb> metaDatas, TClientObjectInDb clientObjects)
        {
            if (typeof(ArcWeb).IsAssignableFrom(typeof(TClientObjectInDb)))
            {
                if (typeof(ArcField).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebFields(metaDatas as IEnumerable<ArcField>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcContentType).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebContentType(metaDatas as IEnumerable<ArcContentType>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcFolder).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebFolders(metaDatas as IEnumerable<ArcFolder>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcUser).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebUsers(metaDatas as IEnumerable<ArcUser>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcGroup).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebGroups(metaDatas as IEnumerable<ArcGroup>, clientObjects as ArcWeb);
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            else if (typeof(ArcList).IsAssignableFrom(typeof(TClientObjectInDb)))
            {
                if (typeof(ArcField).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcListFields(metaDatas as IEnumerable<ArcField>, clientObjects as ArcList);
                }
                else if (typeof(ArcContentType).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcListContentType(metaDatas as IEnumerable<ArcContentType>, clientObjects as ArcList);
                }
                else if (typeof(ArcView).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcListView(metaDatas as IEnumerable<ArcView>, clientObjects as ArcList);
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            else
            {
                throw new NotSupportedException();
            }
        }
        #endregion

        #region WebIncomplete
        /// <summary>
        /// Records a failed site at most once per SiteUrl string; when currentWeb is null, the row
        /// gets Guid.Empty and PID 0. If a row for the URL already exists, nothing is written and
        /// the scope still ends with IsSuccess true.
        /// </summary>
        public void SaveOrUpdateSiteFailed(Pellara.Office365.Util.UriEx site, IArcWeb currentWeb)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    // The URL is converted to a string before the query so the lambda compares
                    // against a plain local value.
                    string siteUrl = site.ToString();
                    // The check compares the full URL string, so URLs that differ in any
                    // character, such as a trailing slash, get separate rows.
                    if (null == dbContext.WebContext.ArcWebIncomplete.Where(m => m.SiteUrl == siteUrl).FirstOrDefault())
                    {
                        dbContext.WebContext.ArcWebIncomplete.Add(new ArcWebIncomplete()
                        {
                            SiteUrl = siteUrl,
                            WebId = currentWeb == null ? Guid.Empty : currentWeb.Id,
                            WebPId = currentWeb == null ? 0 : currentWeb.PID,
                        });
                        dbContext.SaveChanges(true);
                    }
                    disposal.IsSuccess = true;
                }
            }
        }
        #endregion

        #region ListIncomplete
        /// <summary>
        /// Records the failed list once per ListId, then, after the transaction scope has closed,
        /// logs and deletes the list's stored metadata through DataAccessForIncrement. The delete
        /// also runs when the marker already existed, and it is skipped if recording throws,
        /// because the exception leaves the method first.
        /// </summary>
        public void SaveOrUpdateListFailed(IArcWeb web, IArcList list)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        // The lookup uses ListId only, so a second failure for the same list
                        // leaves the first marker's ListPId and WebId as they were.
                        ArcListIncomplete listIncompleted = dbContext.WebContext.ArcListIncomplete.Where(m => m.ListId == list.Id)
                            .FirstOrDefault();
                        if (null == listIncompleted)
                        {
                            ArcListIncomplete arcListIncomplete = new ArcListIncomplete()
                            {
                                ListId = list.Id,
                                ListPId = list.PID,
                                WebId = web.Id,
                            };
                            dbContext.WebContext.ArcListIncomplete.Add(arcListIncomplete);
                            dbContext.SaveChanges(true);
                        }
                        disposal.IsSuccess = true;
                    }
                    catch(Exception)
                    {
                        throw;
                    }
                }
            }
            LogFactory.LogInstance.WriteInfo("Delete incompleted list", "list [{0}][{1}] of web [{2}]", list.Id, list.Title, web.Url);
            DataAccessForIncrement dataAccess = new DataAccessForIncrement();
            dataAccess.DeleteListMetaData(list.Id, list.PID, true);
        }
        #endregion

        #region ListItemIncomplete
        /// <summary>
        /// Marks the item once per ListId and ListItemId pair, then deletes its stored row through
        /// DataAccessForIncrement after the scope closes. The marker object is built before the
        /// lookup and is dropped when a matching row already exists.
        /// </summary>
        public void SaveOrUpdateListItemFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        ArcListItemIncomplete arcListItemIncomplete = new ArcListItemIncomplete()
                        {
                            ListId = parentList.Id,
                            WebId = parentWeb.Id,
                            ListPId = parentList.PID,
                            ListItemId = listItem.Id,
                        };
                        // Both ListId and ListItemId must match, so the same item Id in another
                        // list gets its own marker.
                        ArcListItemIncomplete existing = dbContext.WebContext.ArcListItemIncomplete.Where(m => m.ListId == parentList.Id
                            && m.ListItemId == listItem.Id)
                            .FirstOrDefault();
                        if (null == existing)
                        {
                            dbContext.WebContext.ArcListItemIncomplete.Add(arcListItemIncomplete);
                            dbContext.SaveChanges(true);
                        }
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            LogFactory.LogInstance.WriteInfo("Delete incompleted list item", "item [{0}] of list [{1}] of web [{2}]", listItem.Id, parentList.Title, parentWeb.Url);
            DataAccessForIncrement dataAccess = new DataAccessForIncrement();
            dataAccess.DeleteListItem(parentList.Id, parentList.PID, listItem.Id);
        }
        #endregion

        #region File pagination
        /// <summary>
        /// Unlike the list and item recorders, this adds a file marker on every call without
        /// looking for an existing one, so repeated failures for the same file and version produce
        /// several rows. It stores the item's RelativeUrl and then deletes the whole list item, not
        /// only the file version, through DataAccessForIncrement.
        /// </summary>
        public void SaveOrUpdateListItemFileFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, Guid fileId, int versionId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        ArcFileIncomplete arcFileIncomplete = new ArcFileIncomplete()
                        {
                            ListId = parentList.Id,
                            WebId = parentWeb.Id,
                            ListPId = parentList.PID,
                            ListItemId = listItem.Id,
                            FileId = fileId,
                            VersionId = versionId,
                            FileUrl = ((IArcListItemEx)listItem).RelativeUrl,
                        };
                        dbContext.WebContext.ArcFileIncomplete.Add(arcFileIncomplete);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            LogFactory.LogInstance.WriteInfo("Delete incompleted list item", "item [{0}] of list [{1}] of web [{2}]", listItem.Id, parentList.Title, parentWeb.Url);
            DataAccessForIncrement dataAccess = new DataAccessForIncrement();
            dataAccess.DeleteListItem(parentList.Id, parentList.PID, listItem.Id);
        }
        #endregion


        /// <summary>
        /// Copies each field link's name and display settings into a row owned by contentTypeInDb,
        /// keyed by its ContentTypeId and PID, with OrderN keeping the order of fieldLinks starting
        /// from 0.
        /// </summary>
        public void SaveArcContentTypeFieldLinks(ArcContentType contentTypeInDb, List<ArcFieldLink> fieldLinks, Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        int index = 0;
                        foreach (var item in fieldLinks)
                        {
                            ArcContentTypeFieldLinkCollection fieldLink = new ArcContentTypeFieldLinkCollection()
                            {
                                ContentTypeId = contentTypeInDb.ContentTypeId,
                                ContentTypePId = contentTypeInDb.PID,
                                DisplayName = item.DisplayName,
                                Hidden = item.Hidden,
                                Id = item.Id,
                                Name = item.Name,
                                OrderN = index++,
                                ReadOnly = item.ReadOnly,
                                Required = item.Required,
                                ShowInDisplayForm = item.ShowInDisplayForm,
                            };
                            dbContext.Context.ArcContentTypeFieldLinks.Add(fieldLink);
                        }
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        #region arc change token

        /// <summary>
        /// Adds a new change token row to the web-level context; UpdateWebChangeToken later edits
        /// this row in place.
        /// </summary>
        public void SaveArcWebChangeToken(ArcWebChangeToken changeToken)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebChanges.Add(changeToken);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the web whose Url equals the root site string, then overwrites StringValue on the
        /// first change token row with that web's PID. An unknown URL changes nothing and still
        /// ends with IsSuccess true; a known web is expected to already have a token row, as saved
        /// by SaveArcWebChangeToken.
        /// </summary>
        public void UpdateWebChangeToken(Pellara.Office365.Util.UriEx rootSiteUrl, string changeToken)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        string site = rootSiteUrl.ToString();
                        // Urls are compared as exact strings, so the stored ArcWeb.Url must match
                        // rootSiteUrl.ToString() character for character.
                        var web = dbContext.WebContext.ArcWebs.Where(m => m.Url == site).FirstOrDefault();
                        if (null != web)
                        {
                            var arcWebChangeToken = dbContext.WebContext.ArcWebChanges.Where(m => m.WebPId == web.PID).FirstOrDefault();
                            arcWebChangeToken.StringValue = changeToken;
                            dbContext.SaveChanges(true);
                        }
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion

        #region delete incompleted items
        /// <summary>
        /// Hands the handling of incomplete items to DataAccessForIncrement, querying incomplete
        /// webs before incomplete lists; no transaction scope is opened here.
        /// </summary>
        public void DeleteIncompletedItems()
        {
            var dataAcc = new DataAccessForIncrement();
            dataAcc.QueryWebIncompleted();
            dataAcc.QueryListIncompleted();
        }
        #endregion

        /// <summary>
        /// Writes the files and file versions of one list in two passes on the list context's
        /// SQLite connection. The first pass stamps each file with its item's Id and the list PID,
        /// then batch inserts ArcFile; the second pass reads PID and UniqueId from those same
        /// ArcFile objects and batch inserts the versions, so files are written first. files and
        /// allFileVersion use the same keys as itemIdToListItem, and a file key missing there
        /// throws KeyNotFoundException.
        /// </summary>
        private void SaveArcFilesEx(IArcWeb parentWeb,
            IArcList parentList,
            Dictionary<int, ArcListItem> itemIdToListItem,
            Dictionary<int, ArcFile> files,
            Dictionary<int, Dictionary<int, ArcFileVersion>> allFileVersion)
        {
            LogFactory.LogInstance.WriteProg("Start SaveArcFiles Save");
            using (ArcSharePointListDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    List<ArcFile> arcFilesToSave = new List<ArcFile>(files.Count);
                    // Two versions per file is only a starting capacity; the list grows as needed.
                    List<ArcFileVersion> arcFileVersionsToSave = new List<ArcFileVersion>(files.Count * 2);
                    try
                    {

                        foreach (var eachFile in files)
                        {
                            var eachFile_V = eachFile.Value;
                            // The file dictionary key is the item key used by itemIdToListItem,
                            // and the stored ListItemId is taken from that item's Id.
                            ArcListItem arcListItem = itemIdToListItem[eachFile.Key];
                            eachFile_V.ListItemId = arcListItem.Id;
                            eachFile_V.ListPId = parentList.PID;
                            arcFilesToSave.Add(eachFile_V);
                        }
                        SQLiteConnection sqLiteConnection = dbContext.ListContext.Database.Connection as SQLiteConnection;
                        TableInformationForSqlite.BatchInsert<EvroZa.DbModel.ArcFile>(sqLiteConnection, "ArcFile", parentList.Id.ToString(), arcFilesToSave, true);
                        foreach (var eachFile in files)
                        {
                            Dictionary<int, ArcFileVersion> eachArcFileVersions;
                            // A file with no entry in allFileVersion adds no versions; for file
                            // key 5 with versions {1, 2}, two ArcFileVersion rows receive file 5's
                            // PID and UniqueId and its item's Id.
                            if (allFileVersion.TryGetValue(eachFile.Key, out eachArcFileVersions))
                            {
                                foreach (var eachArcFileVersion in eachArcFileVersions)
                                {
                                    ArcFileVersion arcFileVersion = eachArcFileVersion.Value;
                                    ArcFile file = eachFile.Value;
                                    ArcListItem arcListItem = itemIdToListItem[eachFile.Key];
                                    arcFileVersion.FilePId = file.PID;
                                    arcFileVersion.FileId = file.UniqueId;
                                    arcFileVersion.ListItemId = arcListItem.Id;
                                    arcFileVersionsToSave.Add(arcFileVersion);
                                }
                            }
                        }
                        TableInformationForSqlite.BatchInsert<EvroZa.DbModel.ArcFileVersion>(sqLiteConnection, "ArcFileVersion", parentList.Id.ToString(), arcFileVersionsToSave, true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            // Logged only on success, because an exception leaves the method before this line.
            LogFactory.LogInstance.WriteProg("End SaveArcFiles Save");
        }
        /// <summary>
        /// Public entry that forwards the same arguments to SaveArcFilesEx.
        /// </summary>
        public void SaveArcFiles(IArcWeb parentWeb,
            IArcList parentList,
            Dictionary<int, ArcListItem> itemIdToListItem,
            Dictionary<int, ArcFile> files,
            Dictionary<int, Dictionary<int, ArcFileVersion>> allFileVersion)
        {
            SaveArcFilesEx(parentWeb, parentList, itemIdToListItem, files, allFileVersion);
        }

        /// <summary>
        /// Flattens the per-item attachment lists into one batch insert into ArcAttachment,
        /// stamping each attachment with the list PID and with its item's Id, looked up by the
        /// dictionary key. A key absent from itemIdToListItem throws KeyNotFoundException before
        /// anything is written. For example, key 3 with two attachments yields two rows whose
        /// ListItemId comes from itemIdToListItem[3].
        /// </summary>
        public void SaveArcAttachmentsADO(IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, List<ArcAttachment>> attachments)
        {
            using (ArcSharePointListDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (var disposal = dbContext.UsingTransaction())
                {
                    try
                    {
                        List<ArcAttachment> arcAttachmentsToSave = new List<ArcAttachment>(attachments.Count * 2);
                        foreach (var eachAttachment in attachments)
                        {
                            ArcListItem arcListItem = itemIdToListItem[eachAttachment.Key];
                            foreach (var eachArcAttachment in eachAttachment.Value)
                            {
                                eachArcAttachment.ListPId = parentList.PID;
                                eachArcAttachment.ListItemId = arcListItem.Id;
                                arcAttachmentsToSave.Add(eachArcAttachment);
                            }
                        }
                        SQLiteConnection sqLiteConnection = dbContext.ListContext.Database.Connection as SQLiteConnection;
                        TableInformationForSqlite.BatchInsert<EvroZa.DbModel.ArcAttachment>(sqLiteConnection, "ArcAttachment", parentList.Id.ToString(), arcAttachmentsToSave, true);
                        disposal.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Public entry that forwards the same arguments to SaveArcAttachmentsADO.
        /// </summary>
        public void SaveArcAttachments(IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, List<ArcAttachment>> attachments)
        {
            SaveArcAttachmentsADO(parentList, itemIdToListItem, attachments);
        }

        public void SaveArcVersionListItems(IEnumerable<IArcVersionListItem> versionListItems, IArcWeb parentWeb, IArcList parentList, IArcListItem listItem)
        {
        }

        #region List Item Folder Set

        /// <summary>
        /// Fills FolderPId for list items that still hold 0 by matching each item's FileDirUrl to
        /// another row's FileUrl in the same table. Rows that already have a non-zero FolderPId are
        /// left alone, so running it again only touches rows that are still unresolved.
        /// </summary>
        public void UpdateListItemFolderId(IArcList parentList)
        {
            try
            {
                using (ArcSharePointListDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
                {
                    using (var disposal = dbContext.UsingTransaction())
                    {
                        // For an item with FileDirUrl '/Docs/A' and a folder row with FileUrl
                        // '/Docs/A' and Id 7, FolderPId becomes 7; an item whose directory matches
                        // no FileUrl is set to 0 again. If several rows share that FileUrl, SQLite
                        // takes the first row its scalar subquery returns.
                        string updateSql = @"update ArcListItem set FolderPId = ( case when ArcListItem.FileDirUrl not in (select tt.FileUrl from arclistitem tt ) Then 0 ELSE (select t.Id from ArcListItem t where ArcListItem.FileDirUrl = t.FileUrl) end) where FolderPId == 0 ";
                        // ExecuteSqlCommand runs the statement right away on the list context's
                        // database while the UsingTransaction scope is open.
                        dbContext.ListContext.Database.ExecuteSqlCommand(updateSql);
                        dbContext.SaveChanges(true);
                        disposal.IsSuccess = true;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion
    }
}
