using EvroZa.Model;
using EvroZa.Util;

namespace EvroZa
{
    public abstract partial class BackupWorkFlow
    {
        /// <summary>
        /// Items are not selected one by one: an item is reached only through a list that passed its selection, so it goes with it.
        /// </summary>
        protected virtual SelectType GetListItemSelectType(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem)
        {
            // The base never filters an item here; a subclass may override to return another
            // select type.
            return SelectType.ItsParentSelected;
        }
    }
}
