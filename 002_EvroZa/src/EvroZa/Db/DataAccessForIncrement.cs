/*
 * Reads, deletes and re-keys archived rows for webs, lists, list items, files, attachments, change
 * tokens and the "incomplete" tracking tables. Web-level rows are reached through the context that
 * SharePointDbContextPool returns for ListIdForWeb, while item, file, attachment, view, field and
 * content-type rows are reached through the context the pool returns for the owning list's Id.
 * Each method gets its own context and transaction scope from the pool and disposes both before
 * returning, so the methods share no state between calls. Cascading deletes run from
 * DeleteWebMetaData down through sub-webs, lists and items, and UpdateWebChild and
 * UpdateListChildrenPid rewrite stored parent PIDs when a web or list now has a different PID.
 */
using EvroZa.Model;
using Pellara.Office365.Util;
using EvroZa.DbModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data.Entity;

namespace EvroZa.Db
{
    /// <summary>
    /// Has no fields, so instances carry no state and the public methods can be called in any
    /// order; every call asks the pool for a fresh context.
    /// </summary>
    public class DataAccessForIncrement
    {
        /// <summary>
        /// Removes what is stored for the web with this PID: its own row, content types, fields,
        /// available content types and fields, folders, users, groups, change-token rows and role
        /// definitions, each step through its own context and transaction. With isDeleteChildren
        /// true, the default, it then handles sub-webs and lists. For example, a web with two
        /// sub-webs that each hold one list ends with all three webs, both lists and every item of
        /// those lists processed. Passing false leaves child webs and lists untouched.
        /// </summary>
        public void DeleteWebMetaData(long webPID, bool isDeleteChildren=true)
        {
            // Every step below keys only on webPID, so removing the web's own row first does not
            // stop later steps from matching the rows that carry this PID.
            this.DeleteWebSelf(webPID);
            this.DeleteWebContentType(webPID);
            this.DeleteWebFields(webPID);
            this.DeleteWebAvailableContentType(webPID);
            this.DeleteWebAvailableField(webPID);
            this.DeleteWebFolders(webPID);
            this.DeleteWebUsers(webPID);
            this.DeleteWebGroups(webPID);
            this.DeleteWebChangeToken(webPID);
            this.DeleteWebRoleDefinition(webPID);
            this.DeleteWebRoleAssignment(webPID);

            // Children come after the web's own tables. Sub-webs and lists are found by their
            // ParentWebPId column, which is stored on the child rows themselves.
            if (isDeleteChildren)
            {
                this.DeleteWebSubWebs(webPID);
                this.DeleteWebLists(webPID);
            }
        }

        /// <summary>
        /// Matches ArcWebAvailableFields rows whose WebPId equals webPID. No matching rows is not
        /// an error.
        /// </summary>
        private void DeleteWebAvailableField(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {   
                // IsSuccess is set only after RemoveRange returns, so an exception leaves it unset
                // when the scope is disposed. The same pattern is repeated in the other delete
                // helpers.
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebAvailableFields.RemoveRange(
                        from m in db.WebContext.ArcWebAvailableFields
                        where m.WebPId == webPID
                        select m);

                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Returns every ArcLists row from the web store. ToList runs the query while the context
        /// is still open; returning the bare query would defer execution until after the context is
        /// disposed.
        /// </summary>
        public IEnumerable<ArcList> QueryAllLists()
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    // Set before the query because the next statement returns out of the scope.
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcLists select m).ToList();
                }
            }
        }

        /// <summary>
        /// Every ArcWebs row, materialized with ToList before the context is disposed.
        /// </summary>
        public IEnumerable<ArcWeb> QueryAllWebs()
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcWebs select m).ToList();
                }
            }
        }

        /// <summary>
        /// Collects the direct sub-webs by ParentWebPId with ToList. The recursion runs only after
        /// this method's context and scope are disposed, so none is held open across the nested
        /// deletes.
        /// </summary>
        private void DeleteWebSubWebs(long webPID)
        {
            IEnumerable<ArcWeb> subs = null;
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        subs = (from m in db.WebContext.ArcWebs where m.ParentWebPId == webPID select m).ToList();
                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }

            if (subs != null)
            {
                foreach (ArcWeb web in subs)
                {
                    // Each child call uses the default isDeleteChildren of true. The recursion
                    // therefore walks depth-first through grandchild webs and their lists until a
                    // level has no sub-webs.
                    this.DeleteWebMetaData(web.PID);
                }
            }
            
        }

        /// <summary>
        /// Same shape as DeleteWebSubWebs for lists whose ParentWebPId equals webPID. Each list
        /// goes to DeleteListMetaData with its Id, which chooses its list store, and its PID, which
        /// matches its rows, with children included.
        /// </summary>
        private void DeleteWebLists(long webPID)
        {
            IEnumerable<ArcList> lists = null;
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        lists = (from m in db.WebContext.ArcLists where m.ParentWebPId == webPID select m).ToList();
                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }

            if (lists != null)
            {
                foreach (ArcList item in lists)
                {
                    this.DeleteListMetaData(item.Id, item.PID);
                }
            }
        }

        /// <summary>
        /// Removes one item: its ArcListItems row and field data, then attachments, then files with
        /// their versions. listId only chooses the list store; rows are matched on listPID and
        /// listItemId. Each step opens its own context and transaction, so the three steps do not
        /// form one unit.
        /// </summary>
        public void DeleteListItem(Guid listId, long listPID, int listItemId)
        {
            this.DeleteListItemData(listId, listPID, listItemId);
            this.DeleteListItemAttachment(listId, listPID, listItemId);
            this.DeleteListItemFiles(listId, listPID, listItemId);
        }

        /// <summary>
        /// Files and file versions are removed inside one scope, both matched on ListPId and
        /// ListItemId. An item with no files matches nothing.
        /// </summary>
        private void DeleteListItemFiles(Guid listId, long listPID, int listItemId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcFiles.RemoveRange(from m in db.ListContext.ArcFiles where m.ListPId == listPID && m.ListItemId == listItemId select m);
                        db.ListContext.ArcFileVersions.RemoveRange(from m in db.ListContext.ArcFileVersions where m.ListPId == listPID && m.ListItemId == listItemId select m);
                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }
            
        }

        /// <summary>
        /// Attachments of the one item, matched on ListPId and ListItemId.
        /// </summary>
        private void DeleteListItemAttachment(Guid listId, long listPID, int listItemId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcAttachments.RemoveRange(from m in db.ListContext.ArcAttachments where m.ListPId == listPID && m.ListItemId == listItemId select m);
                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// The item row is matched on ParentListPId and Id, while its data rows use ListPId and
        /// ListItemId: the same two values stored under different column names.
        /// </summary>
        private void DeleteListItemData(Guid listId, long listPID, int listItemId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcListItems.RemoveRange(from i in db.ListContext.ArcListItems where i.ParentListPId == listPID && i.Id == listItemId select i);
                        db.ListContext.ArcListItemDatas.RemoveRange(from i in db.ListContext.ArcListItemDatas where i.ListPId == listPID && i.ListItemId == listItemId select i);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Runs the same three removals as DeleteListItem without an item filter, so every item
        /// stored under this list PID goes, along with its data, attachments, files and versions.
        /// </summary>
        public void DeleteListItems(Guid listId, long listPID)
        {
            this.DeleteListItemsDatas(listId, listPID);
            this.DeleteListItemsAttachments(listId, listPID);
            this.DeleteListItemsFiles(listId, listPID);
        }

        /// <summary>
        /// Files and file versions of every item in the list, matched only on ListPId.
        /// </summary>
        private void DeleteListItemsFiles(Guid listId, long listPID)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcFiles.RemoveRange(from m in db.ListContext.ArcFiles where m.ListPId == listPID select m);
                        db.ListContext.ArcFileVersions.RemoveRange(from m in db.ListContext.ArcFileVersions where m.ListPId == listPID select m);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Attachments of every item in the list, matched only on ListPId.
        /// </summary>
        private void DeleteListItemsAttachments(Guid listId, long listPID)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcAttachments.RemoveRange(from m in db.ListContext.ArcAttachments where m.ListPId == listPID select m);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// All item rows (by ParentListPId) and all item data rows (by ListPId) of the list, in one
        /// scope.
        /// </summary>
        private void DeleteListItemsDatas(Guid listId, long listPID)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcListItems.RemoveRange(from i in db.ListContext.ArcListItems where i.ParentListPId == listPID select i);
                        db.ListContext.ArcListItemDatas.RemoveRange(from i in db.ListContext.ArcListItemDatas where i.ListPId == listPID select i);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
            
        }

        /// <summary>
        /// Removes a list: its ArcLists row in the web store, then its fields, content types and
        /// views in its list store, and with isDeleteChildren every item, attachment and file as
        /// well. For example, a list with Id G and PID 5 loses the ArcLists row whose Id is G, then
        /// every list-store row whose ListPId or ParentListPId is 5.
        /// </summary>
        public void DeleteListMetaData(Guid listId, long listPID, bool isDeleteChildren = true)
        {
            // DeleteListSelf matches on the Guid Id; it is the only step here that does not use
            // listPID.
            this.DeleteListSelf(listId, listPID);
            this.DeleteListChange(listId, listPID);
            this.DeleteListFields(listId, listPID);
            this.DeleteListContentTypes(listId, listPID);
            this.DeleteListView(listId, listPID);
            this.DeleteListRoleAssignment(listId, listPID);

            if (isDeleteChildren)
            {
                this.DeleteListItems(listId, listPID);
            }
        }

        private void DeleteListRoleAssignment(Guid listId, long listPID)
        {
            return;
        }

        /// <summary>
        /// Views of the list, matched on ListPId.
        /// </summary>
        private void DeleteListView(Guid listId, long listPID)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcListViews.RemoveRange(from v in db.ListContext.ArcListViews where v.ListPId == listPID select v);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
 
        }

        /// <summary>
        /// Content types of the list, matched on ListPId.
        /// </summary>
        private void DeleteListContentTypes(Guid listId, long listPID)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcListContentTypes.RemoveRange(from v in db.ListContext.ArcListContentTypes where v.ListPId == listPID select v);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Fields of the list, matched on ListPId.
        /// </summary>
        private void DeleteListFields(Guid listId, long listPID)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcListFields.RemoveRange(from v in db.ListContext.ArcListFields where v.ListPId == listPID select v);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }            
        }

        private void DeleteListChange(Guid listId, long listPID)
        {
        }

        /// <summary>
        /// Looks up one ArcLists row by Id in the web store. When none exists nothing is removed,
        /// and SaveChanges runs only when a row was found. There is no try/catch here, so
        /// exceptions leave the scope directly with IsSuccess unset.
        /// </summary>
        private void DeleteListSelf(Guid listId, long listPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    ArcList m = (from x in db.WebContext.ArcLists where x.Id == listId select x).FirstOrDefault();
                    if (m != null)
                    {
                        db.WebContext.ArcLists.Remove(m);
                        db.SaveChanges(true);
                    }
                    t.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Removes the ArcWebs rows whose PID equals webPID. Being public, it can be called alone
        /// to drop only the web row and leave its dependent tables.
        /// </summary>
        public void DeleteWebSelf(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebs.RemoveRange(from i in db.WebContext.ArcWebs where i.PID == webPID select i);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Returns the versions of one item, filtered on ListId as well as ListPId and ListItemId.
        /// Unlike the other readers it opens no transaction scope; ToList still runs the query
        /// before the context is disposed.
        /// </summary>
        public IEnumerable<ArcFileVersion> QueryFileVersions(Guid listId, long listPId, int listItemId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                var versions = from m in db.ListContext.ArcFileVersions
                          where m.ListItemId == listItemId && m.ListId == listId && m.ListPId == listPId
                          select m;
                return versions.ToList();
            }
        }

        private void DeleteWebRoleAssignment(long pID)
        {
            return;
        }

        /// <summary>
        /// Role definitions of the web, matched on WebPId.
        /// </summary>
        private void DeleteWebRoleDefinition(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebRoleDefinitions.RemoveRange(from m in db.WebContext.ArcWebRoleDefinitions where m.WebPId == webPID select m);
                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }
            
        }

        /// <summary>
        /// ArcWebChanges holds the stored change-token rows; every row for this WebPId is removed.
        /// </summary>
        private void DeleteWebChangeToken(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebChanges.RemoveRange(from m in db.WebContext.ArcWebChanges where m.WebPId == webPID select m);
                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }
            
        }

        /// <summary>
        /// Groups of the web, matched on WebPId.
        /// </summary>
        private void DeleteWebGroups(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebGroups.RemoveRange(from m in db.WebContext.ArcWebGroups where m.WebPId == webPID select m);
                        t.IsSuccess = true;                        
                    }
                    catch (Exception e) { throw; }
                }
            }
           
        }

        /// <summary>
        /// Users of the web, matched on WebPId.
        /// </summary>
        private void DeleteWebUsers(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {                        
                        db.WebContext.ArcWebUsers.RemoveRange(from m in db.WebContext.ArcWebUsers where m.WebPId == webPID select m);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Folders of the web, matched on WebPId.
        /// </summary>
        private void DeleteWebFolders(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebFolders.RemoveRange(from m in db.WebContext.ArcWebFolders where m.WebPId == webPID select m);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Available content types of the web, matched on WebPId.
        /// </summary>
        private void DeleteWebAvailableContentType(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebAvailableContentTypes.RemoveRange(from m in db.WebContext.ArcWebAvailableContentTypes where m.WebPId == webPID select m);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Fields of the web, matched on WebPId.
        /// </summary>
        private void DeleteWebFields(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebFields.RemoveRange(from m in db.WebContext.ArcWebFields where m.WebPId == webPID select m);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }            
        }

        /// <summary>
        /// Content types of the web, matched on WebPId.
        /// </summary>
        private void DeleteWebContentType(long webPID)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebContentTypes.RemoveRange(from m in db.WebContext.ArcWebContentTypes where m.WebPId == webPID select m);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            } 
        }


        /// <summary>
        /// Every incomplete-file record from the web store, materialized with ToList before the
        /// context is disposed.
        /// </summary>
        public IEnumerable<ArcFileIncomplete> QueryFileInCompleted()
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcFileIncomplete select m).ToList();
                }
            }
        }

        /// <summary>
        /// Every incomplete-list record from the web store, materialized before disposal.
        /// </summary>
        public IEnumerable<ArcListIncomplete> QueryListIncompleted()
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcListIncomplete select m).ToList();
                }
            }
        }

        /// <summary>
        /// Every incomplete-item record from the web store, materialized before disposal.
        /// </summary>
        public IEnumerable<ArcListItemIncomplete> QueryListItemIncompleted()
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcListItemIncomplete select m).ToList();
                }
            }
        }

        /// <summary>
        /// Finds a web by an exact match of its stored Url against the string form of rootSite.
        /// Returns null when nothing matches and the first row when several match.
        /// </summary>
        public ArcWeb QueryWeb(UriEx rootSite)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    // The string is computed into a local first, so the query compares Url against
                    // a plain string value instead of a method call that LINQ to Entities would
                    // have to translate.
                    string site = rootSite.ToString();
                    return (from m in db.WebContext.ArcWebs where m.Url == site select m).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Finds a web by its Guid Id; returns null when absent. UpdateWebChild uses this to learn
        /// the web's current PID.
        /// </summary>
        public ArcWeb QueryWeb(Guid webId)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcWebs where m.Id == webId select m).FirstOrDefault();                    
                }
            }
        }

        /// <summary>
        /// Change-token rows for every stored web.
        /// </summary>
        public IEnumerable<ArcWebChangeToken> QueryWebChangeTokens()
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcWebChanges select m).ToList();
                }
            }
        }

        /// <summary>
        /// Every incomplete-web record from the web store, materialized before disposal.
        /// </summary>
        public IEnumerable<ArcWebIncomplete> QueryWebIncompleted()
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcWebIncomplete select m).ToList();
                }
            }
        }

        /// <summary>
        /// Finds a list by its Guid Id in the web store; returns null when absent.
        /// UpdateListChildrenPid reads the current list PID from this.
        /// </summary>
        public ArcList QueryList(Guid id)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    t.IsSuccess = true;
                    return (from m in db.WebContext.ArcLists where m.Id == id select m).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Writes one item to the list store chosen by parentList.Id: an ArcListItemData row with
        /// the item's field values, and the caller-built listItemForDb row. listItem must implement
        /// IArcListItemEx; otherwise the cast throws InvalidCastException before anything is added.
        /// </summary>
        public void SaveListItemData(Model.IArcList parentList, IArcListItem listItem, ArcListItem listItemForDb )
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        // The field values move into the data row and are then set to null on
                        // listItem, so after this call the source item no longer carries them.
                        var listItemData = new ArcListItemData { ListPId = parentList.PID, ListId = parentList.Id, ListItemId = listItem.Id, FieldValues = ((IArcListItemEx)listItem).FieldValues };
                        db.ListContext.ArcListItemDatas.Add(listItemData);
                        ((IArcListItemEx)listItem).FieldValues = null;
                        // The row passed in is changed: FileUrl and FileDirUrl are overwritten
                        // with the item's relative URLs before it is added.
                        listItemForDb.FileUrl = ((IArcListItemEx)listItem).RelativeUrl;
                        listItemForDb.FileDirUrl = ((IArcListItemEx)listItem).RelativeDirUrl;
                        db.ListContext.ArcListItems.Add(listItemForDb);
                        // A single SaveChanges writes both new rows.
                        db.SaveChanges(true);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
            
        }

        /// <summary>
        /// Items of one list with the given FileSystemObjectType value. The readers filter on
        /// ParentListId (the Guid), whereas the deletes filter on ParentListPId.
        /// </summary>
        public IEnumerable<ArcListItem> QueryListItemByType(Guid parentListId, int fileSystemType)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(parentListId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var ret = (from m in db.ListContext.ArcListItems where m.ParentListId == parentListId && m.FileSystemObjectType == fileSystemType select m).ToList();
                        t.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// All items of the list, matched on ParentListId and materialized before disposal.
        /// </summary>
        public IEnumerable<ArcListItem> QueryListItems(Guid listId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var ret = (from m in db.ListContext.ArcListItems where m.ParentListId == listId select m).ToList();
                        t.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// One item by list Id and item Id; null when absent, and the first row if several match.
        /// </summary>
        public ArcListItem QueryListItem(Guid listId, int listItemId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var ret = (from m in db.ListContext.ArcListItems where m.ParentListId == listId && m.Id == listItemId select m).FirstOrDefault();
                        t.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Attachments of one item, matched on ListPId and item Id; listId only chooses the list
        /// store.
        /// </summary>
        public IEnumerable<ArcAttachment> QueryAttachments(Guid listId, long listPId, int id)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var ret = (from m in db.ListContext.ArcAttachments where m.ListPId == listPId && m.ListItemId == id select m).ToList();
                        t.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Files of one item, matched on ListPId and item Id; listId only chooses the list store.
        /// </summary>
        public IEnumerable<ArcFile> QueryFiles(Guid listId, long listPId, int id)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var ret = (from m in db.ListContext.ArcFiles where m.ListPId == listPId && m.ListItemId == id select m).ToList();
                        t.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Re-points a web's dependent rows when the web with this Guid Id now has a different PID.
        /// If no such web is stored, null is returned and nothing changes. For example, if old rows
        /// carry 17 and the web's PID is now 42, ArcWebFieldsCollection rows with WebPId 17 become
        /// 42, and ArcList rows with ParentWebPId 17 become 42.
        /// </summary>
        public ArcWeb UpdateWebChild(Model.IArcWeb web, long webOldPId)
        {
            var webNew = this.QueryWeb(web.Id);
            if (webNew != null)
            {
                // An unchanged PID means the dependent rows already point at this web, so the
                // eleven UPDATE statements are skipped.
                if (webNew.PID == webOldPId)
                {
                    return webNew;
                }
                // Each call opens its own context and transaction, so the tables are updated one
                // after another rather than as one unit. Lists only get a new ParentWebPId here;
                // rows that reference a list's PID are handled by UpdateListChildrenPid.
                this.UpdateArcWebAvailableContentType(webNew.PID, webOldPId);
                this.UpdateArcWebAvailableField(webNew.PID, webOldPId);
                this.UpdateArcWebContentTypeCollection(webNew.PID, webOldPId);
                this.UpdateArcWebFields(webNew.PID, webOldPId);
                this.UpdateArcWebFolder(webNew.PID, webOldPId);
                this.UpdateArcWebGroup(webNew.PID, webOldPId);
                this.UpdateArcWebRoleDefinition(webNew.PID, webOldPId);
                this.UpdateArcWebUserCollection(webNew.PID, webOldPId);
                this.UpdateArcLists(webNew.PID, webOldPId);
                this.UpdateArcChangeToken(webNew.PID, webOldPId);
                this.UpdateArcWebIncomplete(webNew.PID, webOldPId);
            }

            return webNew;
        }

        /// <summary>
        /// Runs a raw UPDATE on the web store that sets columnName to newPId wherever it equals
        /// oldPId, and returns the ExecuteNonQuery count. For example, ("ArcWebGroupCollection",
        /// "WebPId", 42, 17) turns every WebPId of 17 into 42 and returns the number of rows
        /// changed, or 0 when none match.
        /// </summary>
        private int UpdateWebPid(string tableName, string columnName, long newPId, long oldPId)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        // Table and column names are spliced into the text because SQL parameters
                        // can carry only values. The two PIDs are bound as parameters. Every
                        // caller in this class passes fixed literal names.
                        var sql = $"update {tableName} set {columnName} = @newWebPId where {columnName}=@oldWebPId";
                        // The command runs on the connection behind the context, cast with as to
                        // SQLiteConnection.
                        using (SQLiteCommand command = new SQLiteCommand(db.Context.Database.Connection as SQLiteConnection))
                        {
                            command.CommandText = sql;
                            // Both values are bound as Int64 under the names used by the
                            // placeholders in sql.
                            SQLiteParameter param = new SQLiteParameter("newWebPId", System.Data.DbType.Int64);
                            param.Value = newPId;
                            command.Parameters.Add(param);
                            param = new SQLiteParameter("oldWebPId", System.Data.DbType.Int64);
                            param.Value = oldPId;
                            command.Parameters.Add(param);
                            var r = command.ExecuteNonQuery();
                            t.IsSuccess = true;
                            return r;
                        }
                    }
                    catch (Exception e) { t.IsSuccess = false; throw; }
                }
            }
        }

        /// <summary>
        /// Each wrapper below maps one web-store table to the column that holds the web PID.
        /// </summary>
        private void UpdateArcWebIncomplete(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebIncomplete", "WebPId", pID, webOldPId);
        }

        private void UpdateArcChangeToken(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebChangeToken", "WebPId", pID, webOldPId);
        }

        /// <summary>
        /// ArcList is the only table re-keyed here through ParentWebPId; the others use WebPId.
        /// </summary>
        private void UpdateArcLists(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcList", "ParentWebPId", pID, webOldPId);
        }

        private void UpdateArcWebUserCollection(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebUserCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebRoleDefinition(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebRoleDefinitionCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebGroup(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebGroupCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebFolder(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebFolderCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebFields(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebFieldsCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebContentTypeCollection(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebContentTypeCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebAvailableField(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebAvailableFieldCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebAvailableContentType(long pID, long webOldPId)
        {
            this.UpdateWebPid("ArcWebAvailableContentTypeCollection", "WebPId", pID, webOldPId);
        }


        /// <summary>
        /// Re-points rows from listOldPId to the PID now stored for the list with this Id, and
        /// returns that list row in both branches. The list must exist in the web store, because
        /// the returned row's PID is read directly. For example, if list G now has PID 9 and old
        /// rows carry 4, ArcListItem.ParentListPId and ListPId in ArcListItemData, ArcAttachment,
        /// ArcFile, ArcFileVersion and ArcListIncomplete change from 4 to 9.
        /// </summary>
        public ArcList UpdateListChildrenPid(Guid listId, long listOldPId)
        {
            var list = this.QueryList(listId);
            // An unchanged PID means nothing needs rewriting.
            if (list.PID == listOldPId)
            {
                return list;
            }

            long newListPId = list.PID;
            // The first five updates run on listId's list store. The last one opens the web store,
            // where ArcListIncomplete is read elsewhere in this class.
            this.UpdateListPIdForListItem(listId, newListPId, listOldPId);
            this.UpdateListPIdForListItemData(listId, newListPId, listOldPId);
            this.UpdateListPIdForAttachment(listId, newListPId, listOldPId);
            this.UpdateListPIdForFile(listId, newListPId, listOldPId);
            this.UpdateListPIdForFileVersion(listId, newListPId, listOldPId);
            this.UpdateListPIdForListIncomplete(listId, newListPId, listOldPId);

            return list;
        }

        /// <summary>
        /// listId is not part of the SQL; every ArcListIncomplete row in the web store whose
        /// ListPId equals listOldPId is changed.
        /// </summary>
        private void UpdateListPIdForListIncomplete(Guid listId, long newListPId, long listOldPId)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var sql = $"update ArcListIncomplete set ListPId = @newListPid where ListPId=@oldListPid";
                        this.ExcuteWithCommand(db.WebContext.Database, sql, newListPId, listOldPId);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }                   
            }
        }

        /// <summary>
        /// File versions are re-keyed in the list store through ExcuteWithCommand.
        /// </summary>
        private void UpdateListPIdForFileVersion(Guid listId, long newListPId, long listOldPId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var sql = $"update ArcFileVersion set ListPId = @newListPid where ListPId=@oldListPid";
                        this.ExcuteWithCommand(db.ListContext.Database, sql, newListPId, listOldPId);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Executes sql on the connection behind database, binding newListPid and oldListPid as
        /// Int64 parameters. sql must use exactly those placeholder names, as every caller's text
        /// does. Returns the affected row count, which the callers here do not use.
        /// </summary>
        private int ExcuteWithCommand(Database database, string sql, long newListPId, long listOldPId)
        {
            using (SQLiteCommand command = new SQLiteCommand(database.Connection as SQLiteConnection))
            {
                command.CommandText = sql;
                SQLiteParameter param = new SQLiteParameter("newListPid", System.Data.DbType.Int64);
                param.Value = newListPId;
                command.Parameters.Add(param);
                param = new SQLiteParameter("oldListPid", System.Data.DbType.Int64);
                param.Value = listOldPId;
                command.Parameters.Add(param);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Files are re-keyed on ListPId in the list store.
        /// </summary>
        private void UpdateListPIdForFile(Guid listId, long newListPId, long listOldPId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var sql = $"update ArcFile set ListPId = @newListPid where ListPId=@oldListPid";

                        this.ExcuteWithCommand(db.ListContext.Database, sql, newListPId, listOldPId);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Attachments are re-keyed on ListPId in the list store.
        /// </summary>
        private void UpdateListPIdForAttachment(Guid listId, long newListPId, long listOldPId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var sql = $"update ArcAttachment set ListPId = @newListPid where ListPId=@oldListPid";


                        this.ExcuteWithCommand(db.ListContext.Database, sql, newListPId, listOldPId);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Item field data is re-keyed on ListPId in the list store.
        /// </summary>
        private void UpdateListPIdForListItemData(Guid listId, long newListPId, long listOldPId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var sql = $"update ArcListItemData set ListPId = @newListPid where ListPId=@oldListPid";

                        this.ExcuteWithCommand(db.ListContext.Database, sql, newListPId, listOldPId);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// ArcListItem stores its parent as ParentListPId, unlike the other list-store tables, so
        /// its UPDATE names that column.
        /// </summary>
        private void UpdateListPIdForListItem(Guid listId, long newListPId, long listOldPId)
        {
            using (ArcSharePointListDbContext db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    try
                    {
                        var sql = $"update ArcListItem set ParentListPId = @newListPid where ParentListPId=@oldListPid";

                        this.ExcuteWithCommand(db.ListContext.Database, sql, newListPId, listOldPId);
                        t.IsSuccess = true;
                    }
                    catch (Exception e) { throw; }
                }
            }
        }

        /// <summary>
        /// Removes the first ArcWebIncomplete row whose SiteUrl exactly equals webUrl. SaveChanges
        /// runs even when nothing matched.
        /// </summary>
        public void DeleteWebIncomplete(string webUrl)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    ArcWebIncomplete m = (from x in db.WebContext.ArcWebIncomplete where x.SiteUrl == webUrl select x).FirstOrDefault();
                    if (m != null)
                    {
                        db.WebContext.ArcWebIncomplete.Remove(m);
                    }

                    db.SaveChanges(true);
                    t.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Removes the first ArcListIncomplete row for this list Id. When asked, it also removes
        /// every ArcListItemIncomplete row for the list, and a single SaveChanges writes both
        /// removals.
        /// </summary>
        public void DeleteListIncomplete(Guid id, bool isDeleteListItemIncomplete = false)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    ArcListIncomplete m = (from x in db.WebContext.ArcListIncomplete where x.ListId == id select x).FirstOrDefault();
                    if (m != null)
                    {
                        db.WebContext.ArcListIncomplete.Remove(m);
                    }

                    if (isDeleteListItemIncomplete)
                    {
                        var rngs = from x in db.WebContext.ArcListItemIncomplete where x.ListId == id select x;
                        db.WebContext.ArcListItemIncomplete.RemoveRange(rngs);                        
                    }

                    db.SaveChanges(true);
                    t.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// For each list whose ParentWebId equals webId, clears its incomplete records through
        /// DeleteListIncomplete, passing isDeleteItems through. This outer scope changes nothing
        /// itself; each nested call opens its own web-store context while this one stays open
        /// around the loop.
        /// </summary>
        public void DeleteListOfWebIncomplete(Guid webId, bool isDeleteItems)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    var lists = from m in db.WebContext.ArcLists where m.ParentWebId == webId select m;
                    // The query is not materialized with ToList, so the lists are read from the
                    // database as the loop advances.
                    foreach(var x in lists)
                    {
                        this.DeleteListIncomplete(x.Id, isDeleteItems);
                    }
                    t.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Removes only the first incomplete record that matches both list Id and item Id;
        /// SaveChanges runs whether or not one was found.
        /// </summary>
        public void DeleteListItemInCompleted(Guid listId, int listItemId)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    ArcListItemIncomplete m = (from x in db.WebContext.ArcListItemIncomplete where x.ListId == listId && x.ListItemId == listItemId select x).FirstOrDefault();
                    if (m != null)
                    {
                        db.WebContext.ArcListItemIncomplete.Remove(m);
                    }
                    db.SaveChanges(true);
                    t.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Removes every incomplete-file record for the item, with one SaveChanges.
        /// </summary>
        public void DeleteFileInComplete(Guid listId, int listItemId)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    var rngs = from m in db.WebContext.ArcFileIncomplete where m.ListId == listId && m.ListItemId == listItemId select m;
                    db.WebContext.ArcFileIncomplete.RemoveRange(rngs);
                    db.SaveChanges(true);
                    t.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Stores webChangeToken on the change-token row of the web whose Url equals the string
        /// form of rootSiteUrl. An unknown URL changes nothing. When the web is found, a
        /// change-token row with its PID must exist, because the lookup result is used without a
        /// null test.
        /// </summary>
        public void UpdateWebChangeToken(UriEx rootSiteUrl, string webChangeToken)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    // root site web change token.
                    string site = rootSiteUrl.ToString();
                    ArcWeb web = (from m in db.WebContext.ArcWebs where m.Url == site select m).FirstOrDefault();
                    if (web != null)
                    {
                        // Here ArcWebChanges is matched through WebPId; UpdateWebsChangeToken
                        // matches it through WebId.
                        ArcWebChangeToken m = (from x in db.WebContext.ArcWebChanges where x.WebPId == web.PID select x).FirstOrDefault();
                        m.StringValue = webChangeToken;
                        db.SaveChanges(true);
                    }
                    t.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Gives each stored change-token row whose WebId is a key in websChangeToken that key's
        /// value. Rows missing from the dictionary keep their token, and keys with no row are
        /// ignored. For example, rows A:"t1" and B:"u1" with {A:"t2", C:"x"} end as A:"t2" and
        /// B:"u1", and nothing is created for C. All changes are written by one SaveChanges.
        /// </summary>
        public void UpdateWebsChangeToken(Dictionary<Guid, string> websChangeToken)
        {
            using (ArcSharePointDbContext db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (IDisposalUtil t = db.UsingTransaction())
                {
                    var webChanges = from x in db.WebContext.ArcWebChanges select x;
                    foreach (var v in webChanges)
                    {
                        string newValue = null;
                        // A key mapped to null still returns true here, so that row's StringValue
                        // becomes null.
                        if (websChangeToken.TryGetValue(v.WebId, out newValue))
                        {
                            v.StringValue = newValue;
                        }
                    }
                    db.SaveChanges(true);
                    t.IsSuccess = true;
                }
            }
        }
    }
}
