/*
 * A path that also records, for each key on it, the position where that key first entered and how
 * many times it is on the path now, so IndexOf needs only one dictionary lookup. Push records a
 * position before it adds the node, and Pop lowers the count, dropping the key when the count
 * reaches zero. Clone copies the position records, so a cached copy keeps its own counts.
 */
using System.Collections.Generic;

namespace Wellavan.Afterburner.Runtime.Forest
{
    internal class KeyedPath<TKey, TData> : Path<TKey, TData> where TData : IForestNodeData<TKey, TData>
    {
        /// <summary>
        /// Position belongs to the earliest occurrence of a key still on the path, and Count is how
        /// many occurrences remain.
        /// </summary>
        private class PositionData
        {
            public readonly int Position;
            public int Count { get; private set; }

            public PositionData(int position)
            {
                this.Position = position;
                this.Count = 1;
            }

            /// <summary>
            /// Copies the record so that a clone and the original do not share one counter.
            /// </summary>
            public PositionData(PositionData other)
            {
                this.Position = other.Position;
                this.Count = other.Count;
            }

            public void Increment()
            {
                this.Count++;
            }

            public bool Decrement()
            {
                return --this.Count == 0;
            }
        }

        private readonly Dictionary<TKey, PositionData> _positions;

        #region Constructors

        public KeyedPath()
        {
            _positions = new Dictionary<TKey, PositionData>();
        }

        public KeyedPath(KeyedPath<TKey, TData> otherPath) : base(otherPath)
        {
            _positions = new Dictionary<TKey, PositionData>(otherPath.Count);
            foreach (KeyValuePair<TKey, PositionData> kvp in otherPath._positions)
            {
                _positions.Add(kvp.Key, new PositionData(kvp.Value));
            }
        }

        #endregion

        public override Path<TKey, TData> Clone()
        {
            return new KeyedPath<TKey, TData>(this);
        }

        /// <summary>
        /// For example, pushing key K onto a path of 2 nodes records position 2; pushing K again
        /// only raises its count to 2 and keeps position 2.
        /// </summary>
        public override void Push(Node<TKey, TData> node)
        {
            TKey key = node.Data.Key;

            PositionData currentPositionData;
            if (_positions.TryGetValue(key, out currentPositionData))
            {
                currentPositionData.Increment();
            }
            else
            {
                _positions.Add(key, new PositionData(base.Count));
            }

            base.Push(node);
        }

        public override Node<TKey, TData> Pop()
        {
            Node<TKey, TData> node = base.Pop();

            TKey key = node.Data.Key;
            // The indexer throws if the key is absent, but every node on the path went through
            // Push or a copied record, so its key is present.
            PositionData positionData = _positions[key];
            if (positionData.Decrement())
            {
                _positions.Remove(key);
            }

            return node;
        }

        /// <summary>
        /// Returns -1 when the key is not on the path.
        /// </summary>
        public int IndexOf(TKey key)
        {
            PositionData positionData;
            if (_positions.TryGetValue(key, out positionData))
            {
                return positionData.Position;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Clears the position records as well, so no key stays indexed against an empty list.
        /// </summary>
        public override void Clear()
        {
            _positions.Clear();
            base.Clear();
        }
    }
}
