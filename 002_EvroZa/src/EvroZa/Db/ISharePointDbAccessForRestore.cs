/*
 * Reads the archived SharePoint hierarchy of one backup session: webs, lists, list items, files,
 * file versions, attachments, content types, views and fields. The constructor sets up
 * SharePointDbContextPool for the session folder. Web-level queries use the context returned for
 * SharePointDbContextPool.ListIdForWeb inside a transaction marked successful. List-level queries
 * open a per-list context chosen by the list's Guid, which callers can take from GetList's
 * ArcList.Id; the two browse methods do that lookup themselves. Each query is materialized with
 * ToList or FirstOrDefault before its context is disposed, and every catch rethrows, so exceptions
 * reach the caller unchanged.
 */
using EvroZa.DbModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Db
{
    public class ISharePointDbAccessForRestore
    {
        /// <summary>
        /// Session folder given to the constructor; the two browse methods pass it to
        /// SharePointDbContextPool.InitPool again before each query.
        /// </summary>
        private string localSessionPath;
        /// <summary>
        /// Initializes the shared pool right away, so any method called on a new instance finds
        /// SharePointDbContextPool.Instance ready for this session.
        /// </summary>
        public ISharePointDbAccessForRestore(string localSessionPath)
        {
            this.localSessionPath = localSessionPath;
            SharePointDbContextPool.InitPool(localSessionPath);
        }
        /// <summary>The catalog folder of a backup session.</summary>
        public static string GetDbServiceIns(string localSessionPath)
        {
            // TrimEnd removes every trailing separator of either kind, so "D:\sess\" and
            // "D:\sess//" both become "D:\sess"; separators inside the path are kept.
            return localSessionPath.TrimEnd('\\', '/');
        }
        /// <summary>
        /// Returns the web that has no parent, or null when no such row exists.
        /// </summary>
        public ArcWeb GetRootWebForBrowser()
        {
            ArcWeb rootWeb = null;
            try
            {
                // The web database is reached through the pool with the ListIdForWeb key rather
                // than a real list Guid; every web-level method in this class opens it the same
                // way.
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    var listWeb = dbWeb.WebContext.ArcWebs.Where(m => m.ParentWebPId == null).ToList();
                    // When several parentless webs exist, each pass overwrites rootWeb, so the
                    // last one enumerated is returned.
                    foreach (var item in listWeb)
                    {
                        rootWeb = item;
                    }
                    // The flag is set only after the query has run; if ToList throws, the
                    // transaction is disposed without it.
                    transaction.IsSuccess = true;
                }
                // The return comes after both usings have closed, which works because listWeb was
                // already materialized.
                return rootWeb;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the webs.
        /// </summary>
        /// <returns>The webs.</returns>
        /// <param name="pID">The parent web PID.</param>
        public IEnumerable<ArcWeb> GetWebs(long pID)
        {
            // Returns the direct child webs of the web with the given PID, with no ordering; an
            // unknown PID gives an empty list.
            var listWebs = new List<ArcWeb>();
            try
            {
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    // Only one level is fetched; deeper descendants need another call for each
                    // child PID.
                    var subWebs = dbWeb.WebContext.ArcWebs.Where(m => m.ParentWebPId == pID).ToList();
                    listWebs.AddRange(subWebs);
                    transaction.IsSuccess = true;
                    return listWebs;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Gets the web.
        /// </summary>
        /// <returns>The web.</returns>
        /// <param name="pid">The web PID.</param>
        public ArcWeb GetWeb(long pid)
        {
            // Returns the web whose PID matches, or null when none does.
            try
            {
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    // The flag is set before the query, but the query still runs inside both
                    // usings, because FirstOrDefault executes during the return expression.
                    transaction.IsSuccess = true;
                    return dbWeb.WebContext.ArcWebs.Where(w => w.PID == pid).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Gets the lists.
        /// </summary>
        /// <returns>The lists.</returns>
        /// <param name="pID">The parent web PID.</param>
        public IEnumerable<ArcList> GetLists(long pID)
        {
            var listLists = new List<ArcList>();
            try
            {
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    // Sorting on Title.ToLower makes titles that differ only in case sort
                    // together, so "alpha", "Beta", "gamma" come out in that order instead of
                    // "Beta" first.
                    var arcLists = dbWeb.WebContext.ArcLists.Where(lists => lists.ParentWebPId == pID).OrderBy(lists => lists.Title.ToLower()).ToList();
                    listLists.AddRange(arcLists);
                    transaction.IsSuccess = true;
                    return listLists;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Looks a list up by PID in the web database, giving null when none matches; its Id is the
        /// Guid that the per-list methods need.
        /// </summary>
        public ArcList GetList(long listPid)
        {
            try
            {
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    transaction.IsSuccess = true;
                    return dbWeb.WebContext.ArcLists.Where(m => m.PID == listPid).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Gets the items for list.
        /// </summary>
        /// <returns>The items for list.</returns>
        /// <param name="pID">The list PID.</param>
        public IEnumerable<ArcListItem> GetDirectChildItemsForList(long pID, out int listBaseTemplate)
        {
            try
            {
                // Re-initializes the pool for this instance's session before the lookup, so the
                // query uses this session's databases.
                SharePointDbContextPool.InitPool(this.localSessionPath);
                ArcList arcList = this.GetList(pID);
                // The out value is assigned before the item query runs, so it is already set when
                // that query is reached.
                listBaseTemplate = arcList.BaseTemplate;

                // The list row comes from the web database, but its items live in the list's own
                // database, opened with arcList.Id.
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
                {
                    // FolderPId 0 selects items that sit at the list's top level; items inside
                    // folders are reached through GetItemsForFolder. Results are ordered
                    // case-insensitively by DisplayName.
                    return dbListContext.ListContext.ArcListItems
                        .Where(items => items.ParentListPId == pID && items.FolderPId == 0)
                        .OrderBy(items => items.DisplayName.ToLower()).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Gets the items for folder.
        /// </summary>
        /// <returns>The items for folder.</returns>
        /// <param name="pID">The folder item PID.</param>
        public IEnumerable<ArcListItem> GetItemsForFolder(long pID, long listPID, out int listBaseTemplate)
        {
            // Here pID is the folder item's PID and listPID is the list's PID; the result is the
            // folder's direct children.
            try
            {
                SharePointDbContextPool.InitPool(localSessionPath);
                ArcList arcList = this.GetList(listPID);
                listBaseTemplate = arcList.BaseTemplate;

                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
                {
                    // This query is still deferred; FirstOrDefault below runs it and takes the
                    // first match.
                    IQueryable<ArcListItem> arcItems = dbListContext.ListContext.ArcListItems.Where(
                            items => (items.PID == pID && items.ParentListPId == listPID));
                    ArcListItem currentItem = arcItems.FirstOrDefault();
                    // Children refer to their folder by its Id, not its PID, so the folder row
                    // must be loaded first to get that Id. This second query is filtered only by
                    // FolderPId, not by list PID.
                    return dbListContext.ListContext.ArcListItems
                        .Where(items => items.FolderPId == currentItem.Id)
                        .OrderBy(items => items.DisplayName.ToLower()).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns the same rows as GetWebs, the direct children of the web with this PID, as a
        /// list created inside the transaction.
        /// </summary>
        public IEnumerable<ArcWeb> GetSubWebs(long pID)
        {
            try
            {
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    transaction.IsSuccess = true;
                    return dbWeb.WebContext.ArcWebs.Where(m => m.ParentWebPId == pID).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the files whose ListPId equals pID from the list database named by listId; pID
        /// is an int here, while most other methods take a long.
        /// </summary>
        public IEnumerable<ArcFile> GetFilesByListPid(Guid listId, int pID)
        {
            var listFiles = new List<ArcFile>();
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    var arcFiles = dbListContext.ListContext.ArcFiles.Where(files => files.ListPId == pID).ToList();
                    listFiles.AddRange(arcFiles);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return listFiles;
        }
        /// <summary>
        /// Returns the lists directly under the web with this PID; unlike GetLists, the result is
        /// not sorted by title.
        /// </summary>
        public IEnumerable<ArcList> GetSubLists(long pID)
        {
            try
            {
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    transaction.IsSuccess = true;
                    return dbWeb.WebContext.ArcLists.Where(m => m.ParentWebPId == pID).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns every item of the list with this PID, folders and files alike, at every folder
        /// depth and in no set order.
        /// </summary>
        public IEnumerable<ArcListItem> GetListItems(Guid listId, long pID)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcListItems.Where(listItems => listItems.ParentListPId == pID).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Keeps only items whose FileSystemObjectType equals the caller's value, so the caller
        /// decides what counts as a file.
        /// </summary>
        public IEnumerable<ArcListItem> GetListItemsWhichIsFile(Guid listId, long pID, int fileSystemObjectType)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcListItems.Where(listItems => listItems.ParentListPId == pID && listItems.FileSystemObjectType == fileSystemObjectType).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Joins content types with the list's content-type links on PID = ContentTypePId, keeps
        /// the links of list pId, sorts by link OrderN and returns only the content types. A
        /// content type linked twice appears twice.
        /// </summary>
        public IEnumerable<ArcContentType> GetListContentTypesWithOrder(Guid listId, long pId)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    // Content types are read from Context, while the link rows come from
                    // ListContext of the same per-list object.
                    return dbListContext.Context.ArcContentTypes
                        .Join(dbListContext.ListContext.ArcListContentTypes,
                           m => m.PID,
                           lm => lm.ContentTypePId,
                           (m, lm) => new { m = m, lm = lm })
                        .Where(h => h.lm.ListPId == pId)
                        .OrderBy(h => h.lm.OrderN)
                        .Select(h => h.m).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same join as GetListContentTypesWithOrder, but over the web database's
        /// available-content-type links, filtered by WebPId and ordered by OrderN.
        /// </summary>
        public IEnumerable<ArcContentType> GetWebAvailableContentTypesWithOrder(long pID)
        {
            try
            {
                using (var dbWeb = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = dbWeb.UsingTransaction())
                {
                    transaction.IsSuccess = true;

                    return dbWeb.Context.ArcContentTypes
                    .Join(dbWeb.WebContext.ArcWebAvailableContentTypes,
                       m => m.PID,
                       lm => lm.ContentTypePId,
                       (m, lm) => new { m = m, lm = lm })
                    .Where(h => h.lm.WebPId == pID)
                    .OrderBy(h => h.lm.OrderN)
                    .Select(h => h.m).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Joins views with the list-to-view links on PID = ViewPId, keeps links for list pID,
        /// orders by OrderN and returns the views in that order.
        /// </summary>
        public IEnumerable<ArcView> GetListViewWithOrder(Guid listId, long pID)
        {
            try
            {
                using (var listDbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return listDbContext.ListContext.ArcViews
                        .Join(listDbContext.ListContext.ArcListViews,
                           v => v.PID,
                           fv => fv.ViewPId,
                           (v, fv) => new { v = v, fv = fv })
                        .Where(z => z.fv.ListPId == pID)
                        .OrderBy(z => z.fv.OrderN)
                        .Select(z => z.v).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Here pID is a content type PID, not a list PID; the field links are returned in OrderN
        /// order.
        /// </summary>
        public IEnumerable<ArcFieldLink> GetContentTypeFieldLinks(Guid listId, long pID)
        {
            try
            {
                using (var listDbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return listDbContext.Context.ArcContentTypeFieldLinks
                              .Where(cf => cf.ContentTypePId == pID).OrderBy(cf => cf.OrderN).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Joins fields with the list-to-field links on PID = FieldPId for list pID; no order is
        /// applied, so callers should not rely on field order.
        /// </summary>
        public IEnumerable<ArcField> GetListFields(Guid listId, long pID)
        {
            try
            {
                using (var listDbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return listDbContext.ListContext.ArcFields
                        .Join(listDbContext.ListContext.ArcListFields,
                           f => f.PID,
                           lf => lf.FieldPId,
                           (f, lf) => new { f = f, lf = lf })
                        .Where(z => z.lf.ListPId == pID)
                        .Select(z => z.f).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Same filter as GetListItemsWhichIsFile, with the type value passed as folderType and the
        /// list PID taken as an int.
        /// </summary>
        public IEnumerable<ArcListItem> GetListItemFolders(Guid listId, int pID, int folderType)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcListItems.Where(listItems => listItems.ParentListPId == pID && listItems.FileSystemObjectType == folderType).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Finds a list item's data row by list PID and item Id, giving null when none exists; when
        /// several match, which one comes first is not fixed.
        /// </summary>
        public ArcListItemData GetListItemData(Guid listId, long parentListPid, int listItemId)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcListItemDatas.Where(m => m.ListPId == parentListPid
                        && m.ListItemId == listItemId).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns all attachments of the list with this PID, for every item;
        /// GetListItemAttachmentsByListPidAndListItemId narrows this to one item.
        /// </summary>
        public IEnumerable<ArcAttachment> GetListItemAttachments(Guid listId, long pID)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcAttachments.Where(m => m.ListPId == pID).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns all file rows of the list with this PID, for every item.
        /// </summary>
        public IEnumerable<ArcFile> GetListItemFiles(Guid listId, long pID)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcFiles.Where(m => m.ListPId == pID).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns all file versions of the list with this PID, across every file.
        /// </summary>
        public IEnumerable<ArcFileVersion> GetListItemFileVersions(Guid listId, long pID)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcFileVersions.Where(m => m.ListPId == pID).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Narrows the list's files to one item Id; the result is a list because the filter does
        /// not promise a single row.
        /// </summary>
        public IEnumerable<ArcFile> GetArcFileByListPidAndListItemId(Guid listId, long listPid, int listItemId)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    var files = dbListContext.ListContext.ArcFiles.Where(m => m.ListPId == listPid && m.ListItemId == listItemId).ToList();
                    return files;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Matches versions only by their file PID inside the given list database, with no list PID
        /// filter.
        /// </summary>
        public IEnumerable<ArcFileVersion> GetFileVersionsByFilePid(Guid listId, int filePid)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcFileVersions.Where(m => m.FilePId == filePid).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Matches on the item PID alone, with no list PID filter, across the whole database that
        /// listId opens.
        /// </summary>
        public IEnumerable<ArcListItem> GetListItemsByItemPid(Guid listId, long listItemPid)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    var listItem = dbListContext.ListContext.ArcListItems.Where(
                          listItems => (listItems.PID == listItemPid)).ToList();
                    return listItem;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Matches the item's Id, not its PID, within one list, which is the same key folders use
        /// for their children.
        /// </summary>
        public IEnumerable<ArcListItem> GetListItemsByListPidAndItelId(Guid listId, long listPid, int listItemId)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcListItems
                        .Where(listItems => listItems.ParentListPId == listPid && listItems.Id == listItemId).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns attachments of one item, found by list PID and item Id.
        /// </summary>
        public IEnumerable<ArcAttachment> GetListItemAttachmentsByListPidAndListItemId(Guid listId, long parentListPId, int listItemId)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcAttachments
                        .Where(m => m.ListPId == parentListPId && m.ListItemId == listItemId).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Only folderItem.Id is used, compared to each item's FolderPId; no URL is compared, and
        /// only direct children are returned.
        /// </summary>
        public IEnumerable<ArcListItem> GetArcListItemsInFolderByFileUrl(Guid listId, ArcListItem folderItem)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcListItems.Where(m => m.FolderPId == folderItem.Id).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns the same rows as GetListItemFiles, the files whose ListPId equals listPid.
        /// </summary>
        public IEnumerable<ArcFile> GetArcFilesByListPid(Guid listId, long listPid)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcFiles.Where(m => m.ListPId == listPid).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Loads every file version in the list database with no filter; the Select(m =&gt; m)
        /// keeps each row unchanged.
        /// </summary>
        public IEnumerable<ArcFileVersion> GetFileVersionsOfList(Guid listId)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcFileVersions.Select(m => m).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Filters by the items' ParentListId Guid instead of a list PID, reusing listId both to
        /// open the database and to match items.
        /// </summary>
        public IEnumerable<ArcListItem> GetArcListItemByType(Guid listId, int fileType)
        {
            try
            {
                using (var dbListContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    return dbListContext.ListContext.ArcListItems.Where(m => m.ParentListId == listId && m.FileSystemObjectType == fileType).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
