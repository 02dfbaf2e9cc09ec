/*
 * Builds a filtered copy of a tree of webs and lists that keeps only the selected items plus their
 * ancestors and descendants, and tags each kept node with how it got there. SharePointTree keys
 * every node by its web or list Id and links it to its ParentWebId; any other object type throws
 * NotSupportedException. BuildTree looks up each selected item in a SharePointTree and adds it as
 * DirectSelect, its descendants as ItsParentSelected and its ancestors below the root as
 * ItsChildSelected. It then counts the webs and lists kept. Lookups return UnSelect for items that
 * were left out.
 */
namespace EvroZa.Util.Tree
{
    using Pellara.Office365;
    using Pellara.Office365.Exchange.Util;
    using EvroZa.Model;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Pairs a client object with the reason it appears in the filtered tree.
    /// </summary>
    public class ClientObjectWithSelect
    {
        public IClientObject ClientObject { get; set; }
        public SelectType SelectType { get; set; }
    }

    public class SharePointTree : Tree<IClientObject, Guid>
    {
        public SharePointTree(TreeNode<IClientObject, Guid> tempRootNode)
            : base(GetParentKey, GetSelfKey, tempRootNode)
        {
        }
        /// <summary>
        /// A web and a list are both keyed by their own Id; any other object type throws
        /// NotSupportedException.
        /// </summary>
        public static Guid GetSelfKey(IClientObject clientObject)
        {
            if (clientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject).Id;
            }
            else if (clientObject is IArcList) {
                return ((IArcList)clientObject).Id;
            }
            else
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Both webs and lists hang under their parent web, so list nodes are children of web
        /// nodes.
        /// </summary>
        public static Guid GetParentKey(IClientObject clientObject)
        {
            if (clientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject).ParentWebId;
            }
            else if (clientObject is IArcList)
            {
                return ((IArcList)clientObject).ParentWebId;
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }

    public class SharePointTreeWithSelect : Tree<ClientObjectWithSelect, Guid>
    {
        private SelectedItemCollection _selectedItems { get; set; }

        public SharePointTreeWithSelect(TreeNode<ClientObjectWithSelect, Guid> tempRootNode)
            : base(GetParentKey, GetSelfKey, tempRootNode)
        {
            this.ListCount = 0;
            this.WebCount = 0;
        }

        public static Guid GetSelfKey(ClientObjectWithSelect clientObject)
        {
            if (clientObject.ClientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject.ClientObject).Id;
            }
            else if (clientObject.ClientObject is IArcList)
            {
                return ((IArcList)clientObject.ClientObject).Id;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        public static Guid GetParentKey(ClientObjectWithSelect clientObject)
        {
            if (clientObject.ClientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject.ClientObject).ParentWebId;
            }
            else if (clientObject.ClientObject is IArcList)
            {
                return ((IArcList)clientObject.ClientObject).ParentWebId;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// An object that is itself in the selected collection is always tagged DirectSelect, even
        /// when it is reached as another item's child or parent. The result then does not depend on
        /// the order in which items are visited.
        /// </summary>
        private TreeNode<ClientObjectWithSelect, Guid> AddNodeToNewTree(IClientObject obj, SelectType selectType, TreeNode<IClientObject, Guid> currentNodeInOtherTree)
        {
            //if the current object is seleteced currently, then update its status.
            var currenSelectType = this._selectedItems.IsSelected(obj) ? SelectType.DirectSelect : selectType;

            var itemToAdd = new ClientObjectWithSelect() { ClientObject = obj, SelectType = currenSelectType };
            this.AddNode(itemToAdd, -1);
            return this.GetNode(itemToAdd);
        }

        private void AddChildNodeToNewTree(TreeNode<ClientObjectWithSelect, Guid> newNodeInCreateTree, TreeNode<IClientObject, Guid> currentNodeInOtherTree)
        {

            // Every descendant of the selected node is added as ItsParentSelected, still subject
            // to the DirectSelect override above.
            TreeNode<IClientObject, Guid>.EnumerateDescendant(currentNodeInOtherTree, childNodes =>
            {
                childNodes.Enum_ForEach(child =>
                {
                    this.AddNodeToNewTree(child.Data, SelectType.ItsParentSelected, child);
                });
            });
        }

        private void AddParentsToNewTree(TreeNode<ClientObjectWithSelect, Guid> newNodeInCreateTree, TreeNode<IClientObject, Guid> currentNodeInOtherTree, SharePointTree otherTree)
        {
            //should first add the first parent, otherwise the call GetNode(parentNode) maybe failed since we don't define the order
            var parents = otherTree.GetParents(currentNodeInOtherTree.Data, false);
            if (parents != null)
            {
                foreach (var parent in parents)
                {
                    // The root is skipped, so it is never copied into the new tree as a selected
                    // ancestor.
                    if (parent != otherTree.Root)
                    {
                        AddNodeToNewTree(parent.Data, SelectType.ItsChildSelected, currentNodeInOtherTree);
                    }
                }
            }
        }

        /// <summary>
        /// Selected items whose Id is not in the source tree are set aside and produce no node.
        /// UpdateComplete runs after all nodes are added, and only then are the webs and lists
        /// counted.
        /// </summary>
        public void BuildTree(SharePointTree tree, SelectedItemCollection selectedItems)
        {
            this._selectedItems = selectedItems;

            List<SelectedItem> notExist = new List<SelectedItem>();
            foreach (var selectedItem in selectedItems)
            {
                var currentNodeInOtherTree = tree.GetNode(selectedItem.Id);
                if (currentNodeInOtherTree == null)
                {
                    notExist.Add(selectedItem);
                    continue;
                }

                var addedNode = this.AddNodeToNewTree(currentNodeInOtherTree.Data, SelectType.DirectSelect, currentNodeInOtherTree);

                this.AddChildNodeToNewTree(addedNode, currentNodeInOtherTree);

                this.AddParentsToNewTree(addedNode, currentNodeInOtherTree, tree);
            }

            this.UpdateComplete();

            this.CalcCount();
        }

        /// <summary>
        /// Counts every kept node once per DFS visit. The counters start at zero in the constructor
        /// and are only ever incremented.
        /// </summary>
        protected virtual void CalcCount()
        {
            DFS((nodeItem, level) =>
            {
                if (nodeItem.Data.ClientObject is IArcList)
                {
                    this.ListCount++;
                }
                else if (nodeItem.Data.ClientObject is IArcWeb)
                {
                    this.WebCount++;
                }
            });
        }

        /// <summary>
        /// Returns the kept webs in DFS visit order, as a new list built on each call.
        /// </summary>
        public System.Collections.Generic.IEnumerable<IArcWeb> GetWebs()
        {
            System.Collections.Generic.List<IArcWeb> result = new System.Collections.Generic.List<IArcWeb>();

            DFS((nodeItem, level) =>
            {
                if (nodeItem.Data.ClientObject is IArcWeb)
                {
                    result.Add(nodeItem.Data.ClientObject as IArcWeb);
                }
            });

            return result;
        }

        public int ListCount { get; private set; }
        public int WebCount { get; private set; }

        /// <summary>
        /// Keys the object with SharePointTree.GetSelfKey, so an object that is neither a web nor a
        /// list throws NotSupportedException. An object not kept in the tree gives UnSelect.
        /// </summary>
        public SelectType GetSelectType(EvroZa.Model.IClientObject obj)
        {
            var node = this.GetNode(SharePointTree.GetSelfKey(obj));

            if (node == null) {
                return SelectType.UnSelect;
            } else {
                return node.Data.SelectType;
            }
        }

        /// <summary>
        /// Same lookup by raw Id; an Id that is not in the tree gives UnSelect.
        /// </summary>
        public SelectType GetSelectType(System.Guid clientObjectId)
        {
            var node = this.GetNode(clientObjectId);

            if (node == null)
            {
                return SelectType.UnSelect;
            }
            else
            {
                return node.Data.SelectType;
            }
        }
    }
}
