/*
 * A forest node that holds data, a parent link, children keyed by their data key, and sibling
 * links that tie the members of a multi-node to the multi-node. A node has two phases. Before
 * deserialization, AddChild, GetChild and AddSibling build it, and OnSerializing rebuilds the
 * children recursively. After deserialization, only GetChildren, the indexer and EnumerationCount
 * work. The indexer and EnumerationCount read one cached list of the node's own non-multi children
 * followed by the non-multi children of each sibling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Wellavan.Afterburner.Runtime.Forest
{
    /// <summary>
    /// Represents a node in a forest.
    /// </summary>
    [Serializable]
    internal class Node<TKey, TData> where TData : IForestNodeData<TKey, TData>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the Node class.
        /// </summary>
        public Node(Node<TKey, TData> parent, TData data)
        {
            // Parent and Data are readonly fields, so they are set only here.
            this.Parent = parent;
            this.Data = data;
        }

        #endregion

        #region Public

        public void AddChild(Node<TKey, TData> newChild)
        {
            if (_deserialized)
            {
                throw new Exception("Node.AddChild cannot be called on a deserialized object");
            }

            if (_childrenAndSiblingsList != null)
            {
                throw new Exception("Children and siblings list has already been \"frozen\" by iterating over it");
            }

            // Dictionary.Add throws on a duplicate key; Forest.AddChild calls GetChild first, so
            // it merges an existing child instead of adding it again.
            _children.Add(newChild.Data.Key, newChild);
        }

        /// <summary>
        /// Returns null instead of throwing when no child has the key.
        /// </summary>
        public Node<TKey, TData> GetChild(TKey key)
        {
            if (_deserialized)
            {
                throw new Exception("Node.GetChild cannot be called on a deserialized object");
            }

            Node<TKey, TData> result;
            if (_children.TryGetValue(key, out result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        public void AddSibling(Node<TKey, TData> newSibling)
        {
            if (_deserialized)
            {
                throw new Exception("Node.AddSibling cannot be called on a deserialized object");
            }

            if (_childrenAndSiblingsList != null)
            {
                throw new Exception("Children and siblings list has already been \"frozen\" by iterating over it");
            }

            // Assignment by key replaces a sibling with the same key instead of throwing;
            // Forest.AddMultiChild links each member and the multi-node to each other in both
            // directions.
            _siblings[newSibling.Data.Key] = newSibling;
        }

        /// <summary>
        /// Unlike the indexer, this includes multi-data children and leaves out siblings' children.
        /// </summary>
        public ICollection<Node<TKey, TData>> GetChildren()
        {
            if (!_deserialized)
            {
                throw new Exception("Node.GetChildren can only be called on a deserialized object");
            }

            return _children.Values;
        }

        /// <summary>
        /// Has no phase check, because Forest uses it while building, when it reduces or re-creates
        /// multi-nodes.
        /// </summary>
        public ICollection<Node<TKey, TData>> GetSiblings()
        {
            return _siblings.Values;
        }

        /// <summary>
        /// Built on first use and then reused, so later additions would not show up. For example,
        /// children A and M (multi) plus one sibling with children B and C give A, B, C.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Node<TKey, TData>> NodeList
        {
            get
            {
                if (_childrenAndSiblingsList == null)
                {
                    _childrenAndSiblingsList = new List<Node<TKey, TData>>();
                    foreach (Node<TKey, TData> child in _children.Values)
                    {
                        if (!child.Data.IsMultiData)
                        {
                            _childrenAndSiblingsList.Add(child);
                        }
                    }

                    foreach (Node<TKey, TData> sibling in _siblings.Values)
                    {
                        foreach (Node<TKey, TData> siblingChild in sibling._children.Values)
                        {
                            if (!siblingChild.Data.IsMultiData)
                            {
                                _childrenAndSiblingsList.Add(siblingChild);
                            }
                        }
                    }
                }

                return _childrenAndSiblingsList;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Node<TKey, TData> this[int index]
        {
            get
            {
                if (!_deserialized)
                {
                    throw new Exception("Node.AddSibling can only be called on a deserialized object");
                }
                return NodeList[index];
            }
        }

        /// <summary>
        /// Forest.GetNextCore compares its child index against this; a count of zero makes this
        /// node the end of a returned path.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int EnumerationCount
        {
            get
            {
                if (!_deserialized)
                {
                    throw new Exception("Node.AddSibling can only be called on a deserialized object");
                }

                return this.NodeList.Count;
            }
        }

        /// <summary>
        /// Works depth first. Each child's key in the rebuilt dictionary comes from that child's
        /// own OnSerializing result, which is its Data.OnSerializing value, and not from the old
        /// dictionary key.
        /// </summary>
        public TKey OnSerializing()
        {
            if (_deserialized)
            {
                throw new Exception("Node.OnSerializing cannot be called on a deserialized object");
            }

            IDictionary<TKey, Node<TKey, TData>> serializedChildren;
            // Checks the non-generic IComparable by name; when it is found, a SortedDictionary
            // serializes the children in key order.
            if (typeof(TKey).GetInterface("IComparable") != null)
            {
                serializedChildren = new SortedDictionary<TKey, Node<TKey, TData>>();
            }
            else
            {
                serializedChildren = new Dictionary<TKey, Node<TKey, TData>>(_children.Count);
            }

            foreach (Node<TKey, TData> childNode in _children.Values)
            {
                serializedChildren.Add(childNode.OnSerializing(), childNode);
            }

            // The children field is not readonly, so the rebuilt dictionary can replace it here.
            _children = serializedChildren;

            return Data.OnSerializing();
        }

        public override string ToString()
        {
            return Data.ToString();
        }

        #endregion

        #region Public (fields)

        public readonly Node<TKey, TData> Parent;
        public readonly TData Data;

        #endregion

        #region Private (Deserialization)

        /// <summary>
        /// The phase flag is NonSerialized, so it comes back false, and this callback switches the
        /// node to its read-only phase.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            _deserialized = true;
        }

        #endregion

        #region Private things

        private IDictionary<TKey, Node<TKey, TData>> _children = new Dictionary<TKey, Node<TKey, TData>>();
        /// <summary>
        /// Serialized with the node, so the sibling links that NodeList reads survive
        /// deserialization.
        /// </summary>
        private readonly Dictionary<TKey, Node<TKey, TData>> _siblings = new Dictionary<TKey, Node<TKey, TData>>();
        [NonSerialized]
        private List<Node<TKey, TData>> _childrenAndSiblingsList;

        [NonSerialized]
        private bool _deserialized = false;

        #endregion
    }
}
