using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Wellavan.Afterburner.Runtime.Forest
{
    /// <summary>
    /// Abstraction of a persistent forest of nodes, built using paths,
    /// and provides paths enumeration.
    /// </summary>
    /// <remarks>
    /// There's more than one aspect to this class:
    ///
    /// 1. Building a forest by adding multiple paths:
    ///     - The build methods are AddNodeToBuildPath, RemoveNodeFromBuildPath and AddMultiChild
    ///     - Non-multi nodes are typically added with AddNodeToBuildPath, which has array
    ///       of nodes elected by the traversal strategy (e.g., in Sender/Invoker/Exception viewsm
    ///       just one node will be added).
    ///     - Multi nodes are typically added with AddMultiChild (but they can also be checked
    ///       to to exist by AddNodeToBuildPath, which is why Removeing from build path is needed).
    ///
    /// 2. Extra functionality for persisted forests:
    ///     - Deserializing persisted forests into multiple zero-based partial forests,
    ///       and browsing them in NodesForest with ForestDataPath.
    ///       The deserialization is done in ThreadsForestDeserialization,
    ///       and browsing is done in NodesForest using the GetFirstPath/GetNextPath methods.
    /// There should be two classes for each purpose, maybe inheriting, or even one class that
    /// has 2 base classes.
    /// </remarks>
    [Serializable]
    internal class Forest<TKey, TData> : IEnumerable<Node<TKey, TData>>, IEnumerable where TData: IForestNodeData<TKey, TData>
    {
        #region Constructors

        public Forest()
        {
        }

        #endregion

        #region Building

        /// <summary>
        /// Used when new stuff is added to a path by a new partial path built from
        /// a Publisher message (using an implementation of PartialForestBuilderBase)
        /// or a Left Node from a branched Message (using an implementation of BranchedBinaryTreeForestBuilder)
        /// </summary>
        public virtual void AddNodeToBuildPath(TData[] datas)
        {
            if (_deserialized)
            {
                throw new Exception("Forest.AddNodeToBuildPath cannot be called on a deserialized object");
            }

            // Add children.
            List<Node<TKey, TData>> newChildren = new List<Node<TKey, TData>>(datas.Length);
            // The parent is the top of the build stack, which may be a multi node pushed by
            // AddMultiChild; with an empty stack the new nodes become roots.
            Node<TKey, TData> parent = _buildPathNodes.Count > 0 ? _buildPathNodes.Peek() : null;

            for (int i = 0; i < datas.Length; i++)
            {
                PathNodeInfo pathNodeInfo;
                // A key already on the build path is re-entrant: it is counted and merged instead
                // of getting a second node, so each RemoveNodeFromBuildPath call must match one
                // add.
                if (_buildPathNodesData.TryGetValue(datas[i].Key, out pathNodeInfo))
                {
                    pathNodeInfo.Increment();

                    // Update the existing data with new information that was added:
                    pathNodeInfo.Node.Data.Merge(datas[i]);

                    // Multidata items are not added to the dictionary, because we can have
                    // more than one multi-item with the same data on the same level (see Thread
                    // on the same level, visited by 2 different caller threads).
                }
                else
                {
                    // Add a new child:
                    Node<TKey, TData> node = AddChild(parent, datas[i]);
                    newChildren.Add(node);
                }
            }

            // Only a single new node is tracked and pushed directly; two or more new nodes are
            // grouped under one multi node, and zero new nodes leave the build path unchanged.
            if (newChildren.Count == 1)
            {
                // We have one node, which is not a multi-node.
                _buildPathNodesData.Add(newChildren[0].Data.Key, new PathNodeInfo(newChildren[0], null));
                _buildPathNodes.Push(newChildren[0]);
            }
            else if (newChildren.Count > 1)
            {
                AddMultiChild(parent, newChildren);
            }
        }

        /// <summary>
        /// Undoes one add of the key. Unknown keys are ignored; the node leaves the path only when
        /// its re-entrancy count drops to zero, and any nodes built above it are rebuilt without
        /// it.
        /// </summary>
        public virtual void RemoveNodeFromBuildPath(TKey key)
        {
            if (_deserialized)
            {
                throw new Exception("Forest.RemoveNodeFromBuildPath cannot be called on a deserialized object");
            }

            PathNodeInfo pathNodeInfo;
            if (!_buildPathNodesData.TryGetValue(key, out pathNodeInfo))
            {
                return;
            }

            if (!pathNodeInfo.Decrement())
            {
                // The node wasn't completely removed from the build path - we have more reenterancy of it.
                return;
            }

            // Complete removal from the build path:
            _buildPathNodesData.Remove(key);

            // A multi node's member is not on the stack itself, so it is matched through
            // MultiSibling, the multi node that was pushed in its place.
            if (pathNodeInfo.Node == _buildPathNodes.Peek())
            {
                // The node is the last one added, single pop:
                _buildPathNodes.Pop();
            }
            else if (pathNodeInfo.MultiSibling == _buildPathNodes.Peek())
            {
                // The node is a multi node - it was added within AddMultiChild,
                // so we need to check what needs to be done:
                ReduceMultiNode(pathNodeInfo);
            }
            else
            {
                // The node is some where up the stack, pop the ones above it while
                // remembering them, until we find it:
                Node<TKey, TData> node;
                Stack<Node<TKey, TData>> nodesToUndo = new Stack<Node<TKey, TData>>();
                // Pops at least once, since the top is known not to be the node; relies on the
                // node or its multi node being somewhere on the stack, otherwise Peek on an empty
                // stack throws.
                do
                {
                    node = _buildPathNodes.Pop();
                    nodesToUndo.Push(node);
                }
                while (pathNodeInfo.Node != _buildPathNodes.Peek() &&
                       pathNodeInfo.MultiSibling != _buildPathNodes.Peek());

                if (pathNodeInfo.MultiSibling == _buildPathNodes.Peek())
                {
                    ReduceMultiNode(pathNodeInfo);
                }
                else
                {
                    _buildPathNodes.Pop();
                }

                // Now re-create the nodes, skipping the one that needed to be removed,
                // and refreshing the dictionary along the way:
                node = (_buildPathNodes.Count > 0) ? _buildPathNodes.Peek() : null;
                // Rebuilding in original order re-parents each undone node under the new top, so
                // the tree gains a path without the removed node; the dictionary entries are
                // repointed to the new nodes.
                while (nodesToUndo.Count > 0)
                {
                    if (nodesToUndo.Peek().Data.IsMultiData)
                    {
                        List<Node<TKey, TData>> multiMembers = new List<Node<TKey, TData>>(nodesToUndo.Pop().GetSiblings());
                        node = AddMultiChild(node, multiMembers);
                    }
                    else
                    {
                        // The indexer below assumes every undone single node still has a
                        // dictionary entry, which holds because entries are removed only on full
                        // removal.
                        node = AddChild(node, nodesToUndo.Pop().Data);

                        // Update the dictionary with the new node:
                        _buildPathNodesData[node.Data.Key].Node = node;
                        _buildPathNodesData[node.Data.Key].MultiSibling = null;

                        // Push the node on the build stack:
                        _buildPathNodes.Push(node);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the existing node for the key under the parent, or a new one; an existing node
        /// has the new data merged into it, so adding the same key twice yields one node.
        /// </summary>
        public virtual Node<TKey, TData> AddChild(Node<TKey, TData> parent, TData childData)
        {
            if (_deserialized)
            {
                throw new Exception("Forest.AddChild cannot be called on a deserialized object");
            }

            Node<TKey, TData> result;
            bool existingNode = true;

            if (parent == null)
            {
                // Handle root:
                if (!_roots.TryGetValue(childData.Key, out result))
                {
                    existingNode = false;
                    result = new Node<TKey, TData>(null, childData);
                    _roots[childData.Key] = result;
                }
            }
            else
            {
                // Handle child:
                result = GetChild(parent, childData.Key);
                if (result == null)
                {
                    existingNode = false;
                    result = new Node<TKey, TData>(parent, childData);
                    parent.AddChild(result);
                }
            }

            if (existingNode)
            {
                // Update the existing data with new information that was added:
                result.Data.Merge(childData);
            }

            return result;
        }

        public virtual Node<TKey, TData> GetChild(Node<TKey, TData> parent, TKey childKey)
        {
            if (_deserialized)
            {
                throw new Exception("Forest.GetChild cannot be called on a deserialized object");
            }

            // A null parent means a lookup among the roots.
            if (parent != null)
            {
                return parent.GetChild(childKey);
            }

            Node<TKey, TData> result;
            if (_roots.TryGetValue(childKey, out result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Roots are moved by reference; a key already present in this forest makes Dictionary.Add
        /// throw.
        /// </summary>
        public virtual void AddRoots(Forest<TKey, TData> other)
        {
            if (!_deserialized)
            {
                throw new Exception("Forest.AddRoots can only be called on a deserialized object");
            }

            foreach (Node<TKey, TData> newRootNode in other._roots.Values)
            {
                _roots.Add(newRootNode.Data.Key, newRootNode);
            }
        }

        #endregion

        #region Browsing

        public KeyedPath<TKey, TData> GetFirstKeyedPath()
        {
            if (!_deserialized)
            {
                throw new Exception("Forest.GetFirstKeyedPath can only be called on a deserialized object");
            }

            return GetFirstCore(new KeyedPath<TKey, TData>(), false);
        }

        public Path<TKey, TData> GetFirstPath()
        {
            if (!_deserialized)
            {
                throw new Exception("Forest.GetFirstPath can only be called on a deserialized object");
            }

            return GetFirstCore(new Path<TKey, TData>(), true);
        }

        public KeyedPath<TKey, TData> GetNextKeyedPath()
        {
            if (!_deserialized)
            {
                throw new Exception("Forest.GetNextKeyedPath can only be called on a deserialized object");
            }

            return GetNextCore<KeyedPath<TKey, TData>>(false);
        }

        public Path<TKey, TData> GetNextPath()
        {
            if (!_deserialized)
            {
                throw new Exception("Forest.GetNextPath can only be called on a deserialized object");
            }

            return GetNextCore<Path<TKey, TData>>(true);
        }

        /// <summary>
        /// With caching, the first full pass records clones of every path, and later passes replay
        /// the cache; the cache is filled only through GetFirstPath/GetNextPath, never the keyed
        /// variants.
        /// </summary>
        private TPath GetFirstCore<TPath>(TPath traversalPath, bool caching) where TPath : Path<TKey, TData>
        {
            if (caching)
            {
                if (_cachedPaths == null)
                {
                    _cachedPaths = new List<Path<TKey, TData>>();
                }

                if (_enumeratingFromCache)
                {
                    _currentCachedPathIndex = 0;
                    return _cachedPaths.Count > 0 ? (TPath)_cachedPaths[_currentCachedPathIndex] : null;
                }

                // A pass left unfinished starts over, so its paths are not cached twice.
                _cachedPaths.Clear();
            }
            // The traversal state is shared by the instance, so only one enumeration can be in
            // progress at a time; starting a new one resets it.
            _traversalPath = traversalPath;
            _continueEnumeration = false;

            if (_currentChildIndexTable == null)
            {
                _currentChildIndexTable = new Dictionary<Node<TKey, TData>, int>();
            }
            else
            {
                _currentChildIndexTable.Clear();
            }

            _rootsEnumerator = _roots.Values.GetEnumerator();

            return GetNextCore<TPath>(caching);
        }

        private TPath GetNextCore<TPath>(bool caching) where TPath : Path<TKey, TData>
        {
            // Past the last cached path this keeps returning null, and the index keeps growing
            // until GetFirstCore resets it.
            if (caching && _enumeratingFromCache)
            {
                if (++_currentCachedPathIndex < _cachedPaths.Count)
                {
                    return (TPath)_cachedPaths[_currentCachedPathIndex];
                }
                else
                {
                    return null;
                }
            }

            while (true)
            {
                // The previously returned leaf, or a finished branch, is popped only on the next
                // call, so the caller can read the returned path until then.
                if (_continueEnumeration)
                {
                    _continueEnumeration = false;
                    _currentChildIndexTable.Remove(_traversalPath.Pop());
                }

                // If this is the start of the enumeration, initialize the node path:
                if (_traversalPath.Count == 0)
                {
                    // Multi nodes are skipped as roots; their members are reached through the
                    // nodes that hold them as siblings.
                    do
                    {
                        if (!_rootsEnumerator.MoveNext())
                        {
                            if (caching)
                            {
                                _enumeratingFromCache = true;
                            }
                            return null;
                        }
                    }
                    while (_rootsEnumerator.Current.Data.IsMultiData);

                    _traversalPath.Push(_rootsEnumerator.Current);
                    _currentChildIndexTable[_rootsEnumerator.Current] = 0;
                }

                Node<TKey, TData> currentNode = _traversalPath.Peek();
                // Go to next node:
                int nextChildIndex = _currentChildIndexTable[currentNode];
                // EnumerationCount covers the node's own non-multi children plus the children of
                // its multi siblings, in NodeList order.
                if (nextChildIndex < currentNode.EnumerationCount)
                {
                    _traversalPath.Push(currentNode[nextChildIndex]);

                    _currentChildIndexTable[currentNode[nextChildIndex]] = 0;
                    _currentChildIndexTable[currentNode] = nextChildIndex + 1;
                }
                else
                {
                    // We can't go to the next child so we need to get of this branch of the tree or if this is the
                    // root than there are no more nodes to enumerate:
                    _continueEnumeration = true;

                    // We can't go to the next child so we return the path:
                    if (currentNode.EnumerationCount == 0)
                    {
                        break; // We will upate the _continueEnumeration and return the path.
                    }
                }
            }

            if (caching)
            {
                // The path is cloned because _traversalPath is mutated on the next call.
                _cachedPaths.Add(_traversalPath.Clone());
            }

            // The returned object is the live traversal path, reused on every call; callers must
            // clone it to keep it.
            return (TPath)_traversalPath;
        }

        public IEnumerator<Node<TKey, TData>> GetEnumerator()
        {
            if (!_deserialized)
            {
                throw new Exception("Forest.GetEnumerator can only be called on a deserialized object");
            }

            foreach (Node<TKey, TData> root in _roots.Values)
            {
                foreach (Node<TKey, TData> child in TraversePreOrder(root))
                {
                    yield return child;
                }
            }
        }

        private IEnumerable<Node<TKey, TData>> TraversePreOrder(Node<TKey, TData> root)
        {
            yield return root;

            foreach (Node<TKey, TData> child in root.GetChildren())
            {
                foreach (Node<TKey, TData> node in TraversePreOrder(child))
                {
                    yield return node;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ToString

        /// <summary>
        /// Runs a full GetFirstPath pass, so it resets any enumeration in progress and can only be
        /// called on a deserialized forest.
        /// </summary>
        override public string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);
            Path<TKey, TData> path = GetFirstPath();
            if (path != null)
            {
                sb.Append("\r\n");
            }
            while (path != null)
            {
                sb.Append("\t");
                sb.Append(path);
                sb.Append("\r\n");
                path = GetNextPath();
            }

            return sb.ToString();
        }

        #endregion

        #region Serialization

        [OnSerializing]
        internal void OnSerializing(StreamingContext context)
        {
            if (_deserialized)
            {
                throw new Exception("Forest.OnSerializing cannot be called on a deserialized object");
            }

            IDictionary<TKey, Node<TKey, TData>> serializedRoots;
            // Roots of a comparable key type are stored sorted, so the serialized order and later
            // path enumeration order are stable; other key types keep dictionary order.
            if (typeof(TKey).GetInterface("IComparable") != null)
            {
                serializedRoots = new SortedDictionary<TKey, Node<TKey, TData>>();
            }
            else
            {
                serializedRoots = new Dictionary<TKey, Node<TKey, TData>>(_roots.Count);
            }

            foreach (Node<TKey, TData> rootNode in _roots.Values)
            {
                // Node.OnSerializing sorts the subtree first and returns the root key, so the
                // whole tree is reordered before the formatter writes it.
                serializedRoots.Add(rootNode.OnSerializing(), rootNode);
            }

            _roots = serializedRoots;
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            // After load the forest is read-only: building methods throw and browsing methods
            // become allowed.
            _deserialized = true;
        }

        #endregion

        #region Private things

        protected IDictionary<TKey, Node<TKey, TData>> _roots = new Dictionary<TKey, Node<TKey, TData>>();

        [NonSerialized]
        private bool _continueEnumeration = false;
        [NonSerialized]
        private Path<TKey, TData> _traversalPath = null;
        [NonSerialized]
        private Dictionary<Node<TKey, TData>, int> _currentChildIndexTable = null;
        [NonSerialized]
        private IEnumerator<Node<TKey, TData>> _rootsEnumerator = null;

        [NonSerialized]
        private readonly Dictionary<TKey, PathNodeInfo> _buildPathNodesData = new Dictionary<TKey, PathNodeInfo>();
        [NonSerialized]
        private readonly Stack<Node<TKey, TData>> _buildPathNodes = new Stack<Node<TKey, TData>>();

        [NonSerialized]
        private bool _enumeratingFromCache = false;
        [NonSerialized]
        private List<Path<TKey, TData>> _cachedPaths = null;
        [NonSerialized]
        private int _currentCachedPathIndex = 0;


        [NonSerialized]
        private bool _deserialized = false;

        /// <summary>
        /// Tracks one key on the build path: its current node, the multi node holding it (null if
        /// pushed alone), and how many times it was entered.
        /// </summary>
        private class PathNodeInfo
        {
            private int _reentrancyCount;

            #region Properties

            public Node<TKey, TData> Node { get; set; }

            public Node<TKey, TData> MultiSibling { get; set; }

            #endregion

            #region Constructors

            public PathNodeInfo(Node<TKey, TData> node, Node<TKey, TData> multiSibling)
            {
                this.Node = node;
                this.MultiSibling = multiSibling;
                _reentrancyCount = 1;
            }

            #endregion

            public void Increment()
            {
                _reentrancyCount++;
            }

            /// <summary>
            /// True when the last entry is undone, meaning the key should leave the build path.
            /// </summary>
            public bool Decrement()
            {
                return --_reentrancyCount == 0;
            }

            #region ToString

            public override string ToString()
            {
                return "PathNodeIndo={Node=" + Node + ";MultiSibling=" + MultiSibling + ";_reentrancyCount=" + _reentrancyCount + "}";
            }


            #endregion
        }

        #region Building private things

        private Node<TKey, TData> AddMultiChild(Node<TKey, TData> buildPathLastNode, IList<Node<TKey, TData>> childrenNodes)
        {
            TData[] siblingsData = new TData[childrenNodes.Count];
            int i = 0;
            foreach (Node<TKey, TData> childNode in childrenNodes)
            {
                siblingsData[i] = childNode.Data;
                ++i;
            }

            // The multi node is itself added as a normal child of the build path's top, keyed by
            // the data CreateMultiData returns, so equal groups merge.
            TData multiData = childrenNodes[0].Data.CreateMultiData(siblingsData);
            Node<TKey, TData> multiNode = AddChild(buildPathLastNode, multiData);

            foreach (Node<TKey, TData> node in childrenNodes)
            {
                Node<TKey, TData> newChildMultiNode;
                PathNodeInfo existingNodeDataInfo;
                if (_buildPathNodesData.TryGetValue(node.Data.Key, out existingNodeDataInfo))
                {
                    // Add the new child as a child of the existing node
                    // (Must be done because in the dotNet CLR 2.0 Profiler APIs can not provide parent method id):
                    newChildMultiNode = AddChild(buildPathLastNode, node.Data);
                    existingNodeDataInfo.Node = newChildMultiNode;
                    existingNodeDataInfo.MultiSibling = multiNode;
                }
                else
                {
                    _buildPathNodesData.Add(node.Data.Key, new PathNodeInfo(node, multiNode));
                    newChildMultiNode = node;
                }

                // Add the sibling:
                newChildMultiNode.AddSibling(multiNode);
                multiNode.AddSibling(newChildMultiNode);
            }

            _buildPathNodes.Push(multiNode);

            return multiNode;
        }

        /// <summary>
        /// The multi node is popped; with two members one remains and is pushed alone, with more
        /// the rest form a new multi node under the same parent.
        /// </summary>
        private void ReduceMultiNode(PathNodeInfo removePathNodeInfo)
        {
            _buildPathNodes.Pop();

            // Fix up the multi node situation based on how many siblings left:
            ICollection<Node<TKey, TData>> siblings = removePathNodeInfo.MultiSibling.GetSiblings();
            // Relies on a multi node always having at least two members, as AddMultiChild is only
            // called with more than one.
            if (siblings.Count == 2)
            {
                // Since a multi node should have at least 2 siblings there is only one node that was not removed,
                // so we need to remove it up the stack (will typically be switched to the relevant node by
                // AddNodeToBuildPath:
                foreach (Node<TKey, TData> node in siblings)
                {
                    if (node != removePathNodeInfo.Node)
                    {
                        _buildPathNodesData[node.Data.Key].Node = node;
                        _buildPathNodesData[node.Data.Key].MultiSibling = null;

                        _buildPathNodes.Push(node);
                        break;
                    }
                }
            }
            else
            {
                // If there are more than 2 siblings, we need to create a new multi node of
                // a collection of all nodes except the removed ones:
                List<Node<TKey, TData>> remainingSiblings = new List<Node<TKey, TData>>(siblings.Count - 1);

                foreach (Node<TKey, TData> node in siblings)
                {
                    if (node != removePathNodeInfo.Node)
                    {
                        remainingSiblings.Add(node);
                    }
                }
                AddMultiChild(_buildPathNodes.Count > 0 ? _buildPathNodes.Peek() : null, remainingSiblings);
            }
        }

        #endregion

        #endregion
    }
}
