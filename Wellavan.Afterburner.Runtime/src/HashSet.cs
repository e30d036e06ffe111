/*
 * Serializable set built on a Dictionary whose keys are the items and whose values are an unused
 * constant, so lookups, adds and removes cost what the dictionary's do. Enumeration and CopyTo
 * follow the dictionary's key order, and a null item makes the dictionary throw.
 */
using System;
using System.Collections.Generic;

namespace Wellavan.Afterburner.Runtime
{
    [Serializable]
    public class HashSet<T> : ICollection<T>
    {
        private readonly Dictionary<T, int> _dictionary = new Dictionary<T, int>();
        private const int IRRELEVANT = 0;

        public HashSet()
        {
        }

        public HashSet(IEnumerable<T> collection)
        {
            UnionWith(collection);
        }

        /// <summary>
        /// Returns false on a duplicate and leaves the set unchanged. The explicit ICollection Add
        /// below overwrites instead, so it neither reports nor throws on duplicates.
        /// </summary>
        public bool Add(T item)
        {
            if (_dictionary.ContainsKey(item))
                return false;

            _dictionary.Add(item, IRRELEVANT);
            return true;
        }

        void ICollection<T>.Add(T item)
        {
            _dictionary[item] = IRRELEVANT;
        }

        public bool Remove(T item)
        {
            return _dictionary.Remove(item);
        }

        public void Clear()
        {
            _dictionary.Clear();
        }

        public bool Contains(T item)
        {
            return _dictionary.ContainsKey(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _dictionary.Keys.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Enumeration is exposed only through the interfaces, so callers reach it via foreach or
        /// an IEnumerable&lt;T&gt; reference.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return _dictionary.Keys.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _dictionary.Keys.GetEnumerator();
        }

        public void UnionWith(IEnumerable<T> other)
        {
            foreach (T otherItem in other)
            {
                // This acts efficiently as an "Add()" only if the item is
                // not yet in the HashSet.
                _dictionary[otherItem] = IRRELEVANT;
            }
        }
    }
}
