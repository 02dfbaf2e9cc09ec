using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.Exchange.Util
{
    public class TreeNode<T, K>
    {
        public T Data { get; set; }

        public K Key { get; set; }

        public int Level { get; set; }

        public TreeNode<T, K> ParentNode { get; set; }

        public List<TreeNode<T, K>> Childrens { get; } = new List<TreeNode<T, K>>();

        /// <summary>
        /// Walks the descendants of node level by level: action gets the nodes of each level in turn.
        /// </summary>
        public static void EnumerateDescendant(TreeNode<T, K> node, Action<IEnumerable<TreeNode<T, K>>> action)
        {
            var level = node.Childrens.ToList();
            while (level.Count > 0)
            {
                action(level);
                level = level.SelectMany(n => n.Childrens).ToList();
            }
        }
    }

    /// <summary>
    /// Tree keyed by selfKey; a node hangs under the node whose key is its parentKey. Nodes may come before
    /// their parent: they are linked as soon as the parent comes, and UpdateComplete sets the levels.
    /// </summary>
    public class Tree<T, K>
    {
        private readonly Func<T, K> _parentKey;
        private readonly Func<T, K> _selfKey;
        private readonly Dictionary<K, TreeNode<T, K>> _nodes = new Dictionary<K, TreeNode<T, K>>();
        private readonly Dictionary<K, List<TreeNode<T, K>>> _waitingForParent = new Dictionary<K, List<TreeNode<T, K>>>();

        public Tree(Func<T, K> parentKey, Func<T, K> selfKey, TreeNode<T, K> root)
        {
            _parentKey = parentKey;
            _selfKey = selfKey;
            Root = root;
            if (EqualityComparer<K>.Default.Equals(root.Key, default(K)) && root.Data != null)
            {
                root.Key = selfKey(root.Data);
            }
            _nodes[root.Key] = root;
        }

        public TreeNode<T, K> Root { get; private set; }

        public int Count
        {
            get { return _nodes.Count; }
        }

        /// <summary>
        /// Adds data at level (-1: one below its parent); data with a key already in the tree replaces the node's data.
        /// </summary>
        public void AddNode(T data, int level)
        {
            var key = _selfKey(data);
            TreeNode<T, K> node;
            if (_nodes.TryGetValue(key, out node))
            {
                node.Data = data;
                return;
            }
            node = new TreeNode<T, K> { Data = data, Key = key, Level = level };
            _nodes.Add(key, node);
            var parentKey = _parentKey(data);
            TreeNode<T, K> parent;
            if (_nodes.TryGetValue(parentKey, out parent))
            {
                Link(parent, node);
            }
            else
            {
                List<TreeNode<T, K>> waiting;
                if (!_waitingForParent.TryGetValue(parentKey, out waiting))
                {
                    _waitingForParent[parentKey] = waiting = new List<TreeNode<T, K>>();
                }
                waiting.Add(node);
            }
            List<TreeNode<T, K>> children;
            if (_waitingForParent.TryGetValue(key, out children))
            {
                _waitingForParent.Remove(key);
                children.ForEach(child => Link(node, child));
            }
        }

        private static void Link(TreeNode<T, K> parent, TreeNode<T, K> child)
        {
            child.ParentNode = parent;
            if (child.Level < 0)
            {
                child.Level = parent.Level + 1;
            }
            parent.Childrens.Add(child);
        }

        public TreeNode<T, K> GetNode(K key)
        {
            TreeNode<T, K> node;
            return key != null && _nodes.TryGetValue(key, out node) ? node : null;
        }

        public TreeNode<T, K> GetNode(T data)
        {
            return GetNode(_selfKey(data));
        }

        /// <summary>
        /// The ancestors of data from the root down (and its own node last when includeSelf); null when data is not in the tree.
        /// </summary>
        public IEnumerable<TreeNode<T, K>> GetParents(T data, bool includeSelf)
        {
            var node = GetNode(data);
            if (node == null)
            {
                return null;
            }
            var result = new List<TreeNode<T, K>>();
            for (var n = includeSelf ? node : node.ParentNode; n != null; n = n.ParentNode)
            {
                result.Add(n);
            }
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Called when all nodes are added: sets each node's level from its depth under the root.
        /// </summary>
        public void UpdateComplete()
        {
            DFS((node, level) => node.Level = level);
        }

        /// <summary>
        /// Depth-first walk from the root, parents before children; the root is level 0.
        /// </summary>
        public void DFS(Action<TreeNode<T, K>, int> action)
        {
            var stack = new Stack<KeyValuePair<TreeNode<T, K>, int>>();
            stack.Push(new KeyValuePair<TreeNode<T, K>, int>(Root, 0));
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                action(current.Key, current.Value);
                for (int i = current.Key.Childrens.Count - 1; i >= 0; i--)
                {
                    stack.Push(new KeyValuePair<TreeNode<T, K>, int>(current.Key.Childrens[i], current.Value + 1));
                }
            }
        }
    }
}
