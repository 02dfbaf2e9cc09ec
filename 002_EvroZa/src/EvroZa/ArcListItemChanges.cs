/*
 * Pairs a folder list item read from the database with its replacement. The replacement starts as
 * the original, GetListItem returns whichever was set last, and Id always comes from the original.
 */
using EvroZa.DbModel;

namespace EvroZa
{
   /// <summary>
   /// 主要用于对文件夹的更名的一个状态的标记
   /// </summary>
    class ArcListItemChanges
    {
        ArcListItem OldListItem;

        ArcListItem NewListItem;

        public int Id => OldListItem.Id;


        public ArcListItemChanges(ArcListItem oldListItem)
        {
            this.OldListItem = oldListItem;
            this.NewListItem = this.OldListItem;
        }

        public void SetNewListItem(ArcListItem newListItem)
        {
            this.NewListItem = newListItem;
        }

        public  ArcListItem GetListItem()
        {
            return this.NewListItem;
        }
    }
}
