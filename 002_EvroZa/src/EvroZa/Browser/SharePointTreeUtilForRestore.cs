/*
 * Builds a tree of the SharePoint objects selected for restore, so that each selected item appears
 * together with every ancestor on its path. CreateTree walks the selection and groups nodes by
 * depth in a per-level dictionary, where a repeated node is merged rather than duplicated. It then
 * adds the nodes to a Tree level by level, starting from the root. Each node's archived web or
 * list record is fetched from DbAccess once, when the node is first seen, and the finished tree is
 * kept in SelectTrees.
 */
using EvroZa.Model;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Util;
using Pellara.Office365.Exchange.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;

namespace EvroZa.Browser
{
    public class SharePointTreeUtilForRestore
    {
        public SharePointTreeUtilForRestore(SelectedItemInUrlCollection selectItems, ISharePointDbAccessForRestore dbAccess)
        {
            this.DbAccess = dbAccess;
            this.RestoreItems = selectItems;
        }

        public ISharePointDbAccessForRestore DbAccess { get; set; }

        private SelectedItemInUrlCollection RestoreItems { get; set; }

        /// <summary>
        /// Gets or sets the trees for selected items.
        /// </summary>
        /// <value>
        /// The select trees.
        /// </value>
        public Tree<TreeData, string> SelectTrees { get; private set; }

        /// <summary>
        /// Throws when the selection is empty, because level 0 is then missing. Level keys are
        /// contiguous from 0, since every item fills each level from 0 down to its own depth. That
        /// lets the loop below index 1 to Count - 1, and parents are always added before their
        /// children.
        /// </summary>
        public Tree<TreeData, string> CreateTree()
        {
            var level2SelectObj = new Dictionary<Int32, Dictionary<string, TreeData>>();
            var selectedObjs = RestoreItems.Count();

            foreach (var eachSelect in RestoreItems)
            {
                TreeData selfTreeData = new TreeData(eachSelect.GetUrl_RB(), eachSelect.ParentPath, SelectType.DirectSelect);

                // Ancestors come root first and each one gets the ancestors before it as its own
                // parent path. For example, with ancestors A then B, A goes in at level 0 with an
                // empty path, B at level 1 with path [A], and the item itself at level 2.
                var parentSelfInfos = selfTreeData.GetParentPath(false);
                var level = 0;
                var parentSelectInfo = new List<TypeAndPID>();
                foreach (var eachParentSelectInfo in parentSelfInfos)
                {
                    var parentPathTmp = new List<TypeAndPID>(parentSelectInfo);
                    var itemOfParent = new TreeData(eachParentSelectInfo, parentPathTmp, SelectType.ItsChildSelected);
                    this.AddToLevelDic(level, itemOfParent, level2SelectObj);
                    parentSelectInfo.Add(eachParentSelectInfo);
                    level++;
                }
                AddToLevelDic(level, selfTreeData, level2SelectObj);
            }

            // Only the first entry at level 0 becomes the root; the loop below starts at level 1,
            // so any other level-0 entry is not added to the tree.
            var root = level2SelectObj[0].ElementAt(0).Value;

            var tree = new Tree<TreeData, string>(TreeData.GetParentKey, TreeData.GetSelfKey, new TreeNode<TreeData, string>()
            {
                Data = root,
                Key = root.ToString(),
                Level = 0,
                ParentNode = null
            });

            var levelCount = level2SelectObj.Count;
            for (int i = 1; i < levelCount; i++)
            {
                foreach (var eachLevelData in level2SelectObj[i])
                {
                    tree.AddNode(eachLevelData.Value, i);
                }
            }

            tree.UpdateComplete();
            SelectTrees = tree;
            return tree;
        }

        /// <summary>
        /// Keys nodes by ToString within each level. The first copy is kept and queried from the
        /// database; later copies only combine their SelectType into it. A node that is both picked
        /// directly and an ancestor of another pick therefore ends with the merged type.
        /// </summary>
        private void AddToLevelDic(Int32 level,
                                    TreeData treeData,
                                    Dictionary<Int32, Dictionary<string,
                                    TreeData>> level2SelectObj)
        {
            Dictionary<string, TreeData> objectList = null;
            if (!level2SelectObj.TryGetValue(level, out objectList))
            {
                objectList = new Dictionary<string, TreeData>();
                level2SelectObj.Add(level, objectList);
            }
            var key = treeData.ToString();
            TreeData exist = null;
            if (!objectList.TryGetValue(key, out exist))
            {
                treeData.DataInDb = this.GetDataInDb(treeData);
                objectList.Add(key, treeData);
            }
            else
            {
                exist.SelectType = SelectTypeUtil.GetSelectTypeResult(exist.SelectType, treeData.SelectType);
            }
        }

        /// <summary>
        /// Maps the node type to the matching DbAccess lookup by Pid; any type other than Web or
        /// List gets no database record.
        /// </summary>
        private IClientObject GetDataInDb(TreeData treeData)
        {
            switch (treeData.Data.Type)
            {
                case SPItemType.Web:
                    return this.DbAccess.GetWeb(treeData.Data.Pid);
                case SPItemType.List:
                    return this.DbAccess.GetList(treeData.Data.Pid);
                default:
                    return null; // It should not be happened case;
            }
        }
    }

   
}
