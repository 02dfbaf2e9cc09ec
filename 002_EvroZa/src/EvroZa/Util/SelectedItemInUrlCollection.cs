/*
 * Lets a list of SelectItemForUrl be enumerated directly; enumerating before Items is assigned
 * throws NullReferenceException.
 */
using System.Collections;
using System.Collections.Generic;

namespace EvroZa.Util
{
    public class SelectedItemInUrlCollection: IEnumerable<SelectItemForUrl>
    {
        public List<SelectItemForUrl> Items { get; set; }
        public IEnumerator<SelectItemForUrl> GetEnumerator()
        {
            return Items.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}
