/*
 * Wraps a list of selected items and answers whether a web or list is selected by matching its Id
 * against the items' Ids. A null or empty list counts every object as selected.
 */
using Pellara.Office365;
using EvroZa.Util;
using EvroZa.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Util
{
    public class SelectedItemCollection: IEnumerable<SelectedItem>
    {
        public List<SelectedItem> Items { get; set; }
        private HashSet<Guid> SelectItemsGuid { get; set; }
        private object _lockObj = new object();
        public IEnumerator<SelectedItem> GetEnumerator()
        {
            return Items.GetEnumerator();
        }
        public bool IsSelected(IClientObject rootWeb)
        {
            if (Items == null || Items.Count == 0)
            {
                return true;
            }
            // The Id set is built once, under double-checked locking, on first use and reused
            // afterwards, so items added or changed later are not seen.
            if (SelectItemsGuid == null)
            {
                lock (_lockObj)
                {
                    if (SelectItemsGuid == null)
                    {
                        SelectItemsGuid = Items.Select(m => m.Id).Hash_ConvertToHash();
                    }
                }
            }
            if (rootWeb is IArcWeb)
            {
                return SelectItemsGuid.Contains((rootWeb as IArcWeb).Id);
            }
            else if (rootWeb is IArcList)
            {
                return SelectItemsGuid.Contains((rootWeb as IArcList).Id);
            }
            // Any other object, null included, throws NotSupportedException when the list is not
            // empty.
            throw new NotSupportedException();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}
