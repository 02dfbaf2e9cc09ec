/*
 * Reads a SharePoint list's content types, fields, views and items, and converts them to Arc model
 * objects through DataConvertToArc. Each list argument must be an ArcListWithClientObject. The
 * metadata loaders reuse a collection already loaded on that client object and only query the
 * server when IsCollectionValid returns false. LoadListItems pages through the whole list with
 * CAML inside one pooled context call, hands each page's unseen items to a caller callback, and
 * keeps the items the callback does not return.
 */
namespace EvroZa.Network
{
    using Pellara.Office365;
    using Pellara.Office365.SharePoint;
    using Pellara.Office365.Util;
    using EvroZa.Network.Model;
    using EvroZa.Model;
    using EvroZa.Service;
    using EvroZa.Util;
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Pellara.Office365.Exchange.Util.Setting;
    using EvroZa.Network.Utils;

    class DefaultArcListServiceForBackup : IArcListServiceForMetaData, IArcListServiceForClientData
    {
        public readonly UriEx RootUrl;
        internal DefaultArcListServiceForBackup(UriEx rootUrl)
        {
            // The converter comes from NetworkServiceFactory by default; the public setter lets it
            // be replaced before use.
            DataConvertToArc = NetworkServiceFactory.NewDataConvertForArc();
            RootUrl = rootUrl;
        }

        public IDataConvertToArc DataConvertToArc
        {
            get;
            set;
        }

        #region Content Type
        public IEnumerable<IArcContentType> LoadContentType(IArcList list)
        {
            ArcListWithClientObject listWithClientObject = list as ArcListWithClientObject;
            IEnumerable<IArcContentType> arcContentTypes = null;
            // When the content types are already loaded, conversion happens locally with no round
            // trip; otherwise they are fetched with the ContentTypeProperties include.
            if (listWithClientObject.ClientObject.ContentTypes.IsCollectionValid<ContentType>())
            {
                arcContentTypes = DataConvertToArc.Convert(listWithClientObject.ClientObject.ContentTypes);
            }
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(RootUrl, context =>
                {
                    var contentTypes = context.LoadQuery(listWithClientObject.ClientObject.ContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
                    arcContentTypes = DataConvertToArc.Convert(contentTypes);
                }, "Load List [{0}] content type", list.Title);
            }
            return arcContentTypes;
        }
        #endregion
        #region Fields
        public IEnumerable<IArcField> LoadListFields(IArcList list)
        {
            ArcListWithClientObject listWithClientObject = list as ArcListWithClientObject;
            IEnumerable<IArcField> arcFields = null;
            if (listWithClientObject.ClientObject.Fields.IsCollectionValid<Field>())
            {
                arcFields = DataConvertToArc.Convert(listWithClientObject.ClientObject.Fields);
            }
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(RootUrl, context =>
                {
                    var fields = context.LoadQuery(listWithClientObject.ClientObject.Fields.Include(LoadQueryExpression.FieldProperties));
                    arcFields = DataConvertToArc.Convert(fields);
                }, "Load List [{0}] Fields", list.Title);
            }
            return arcFields;
        }
        #endregion
        #region Listitem
        /// <summary>
        /// The callback receives the new items of one page, the parent web, list and select type,
        /// the page's start offset and the page size, and returns the items it has taken over; only
        /// items it does not return end up in the result.
        /// </summary>
        public IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>> DoForListItems)
        {
            List<IArcListItem> result = new List<IArcListItem>();
            var fields = ((ArcListWithClientObject)parentList).ClientObject.Fields;
            var parentListObject = ((ArcListWithClientObject)parentList).ClientObject;
            // Field definitions keyed by InternalName let the converter map each item's values to
            // their fields.
            var fieldDic = CollectionUtil.Dic_ConvertToDictionary(fields, f => f.InternalName);
            // Item IDs already seen on earlier pages, so an item returned on more than one page is
            // handed to the callback only once.
            HashSet<int> dealtItems = new HashSet<int>();
            SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(parentWeb.Url, context =>
            {
                var targetList = context.Web.Lists.GetById(parentList.Id);
                ListItemCollectionPosition position = null;
                int startIndex = 0;
                while (true)
                {
                    CamlQuery camlQuery = new CamlQuery();
                    // RecursiveAll returns items from every folder level, folders included, and
                    // RowLimit sets the page size from CloudConfig.
                    camlQuery.ViewXml = string.Format(@"<View Scope='RecursiveAll'>
                            <RowLimit>{0}</RowLimit>
                      </View>", CloudConfig.Instance.SharePointLoadListItemCountInCAML);
                    // Null on the first pass; afterwards it holds the position the server returned
                    // for the previous page, which tells SharePoint where the next page starts.
                    camlQuery.ListItemCollectionPosition = position;
                    var items = targetList.GetItems(camlQuery);
                    context.Load(items);
                    // Loads the default list item properties plus the list-specific properties
                    // chosen by GetListItemProperties for this list.
                    var itemCollection = context.LoadQuery(items.IncludeWithDefaultProperties(LoadQueryExpression.GetListItemProperties(parentListObject)));
                    context.ExecuteQuery();
                    var headListitems = DataConvertToArc.Convert(itemCollection, fieldDic);
                    try
                    {
                        var headListitemsTodeal = new List<IArcListItem>(headListitems.Count());
                        foreach (var item in headListitems)
                        {
                            if (!dealtItems.Contains(item.Id))
                            {
                                headListitemsTodeal.Add(item);
                                dealtItems.Add(item.Id);
                            }
                        }

                        IEnumerable<IArcListItem> subListitems = null;
                        // A page with no new items skips the callback, leaving subListitems null,
                        // so nothing from that page is added.
                        if (headListitemsTodeal.Count > 0)
                        {
                            subListitems = DoForListItems(headListitemsTodeal, parentWeb, parentList, parentListSelectType, startIndex, CloudConfig.Instance.SharePointLoadListItemCountInCAML);
                        }
                        // Example: new items with IDs 1, 2 and 3 and a callback returning the item
                        // with ID 2 add items 1 and 3; an empty return adds all three, and a null
                        // return adds none.
                        if (subListitems != null)
                        {
                            if (subListitems.Count() == 0)
                            {
                                result.AddRange(headListitemsTodeal);
                            }
                            else
                            {
                                var subItems = new HashSet<int>(subListitems.Select(m => m.Id).ToList());
                                foreach (var item in headListitemsTodeal)
                                {
                                    if (!subItems.Contains(item.Id))
                                    {
                                        result.Add(item);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    position = items.ListItemCollectionPosition;

                    // The server gives no position after the last page, which ends the loop.
                    if (position == null)
                    {
                        break;
                    }
                    else
                    {
                        // Offsets advance by the page size, so with a page size of 500 the
                        // callback sees offsets 0, 500, 1000 and so on.
                        startIndex += CloudConfig.Instance.SharePointLoadListItemCountInCAML;
                    }
                }
            }, "Load List [{0}]'s all Listitems", parentList.Title);

            return result;
        }
        #endregion
        #region View
        public IEnumerable<IArcView> LoadListViews(IArcList list)
        {
            ArcListWithClientObject listWithClientObject = list as ArcListWithClientObject;
            IEnumerable<IArcView> arcViews = null;
            if (listWithClientObject.ClientObject.Views.IsCollectionValid<View>())
            {
                arcViews = DataConvertToArc.Convert(listWithClientObject.ClientObject.Views);
            }
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(RootUrl, context =>
                {
                    var views = context.LoadQuery(listWithClientObject.ClientObject.Views.Include(LoadQueryExpression.ViewProperties));
                    arcViews = DataConvertToArc.Convert(views);
                }, "Load List [{0}] Listview", list.Title);
            }
            return arcViews;
        }
        #endregion
        #region RoleAssignment
        public IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcList list)
        {
            // Callers always receive an empty, non-null list.
            return new List<IArcRoleAssignments>(0);
        }
        #endregion
    }
}
