/*
 * A stack of nodes backed by a list, with the root at index 0 and the top at the end. Forest's
 * enumeration pushes and pops on it and clones it to cache finished paths. KeyedPath overrides the
 * virtual members to keep its key index in step. ToString joins the data with "->", giving for
 * example "A->B->C".
 */
using System.Collections.Generic;
using System.Text;

namespace Wellavan.Afterburner.Runtime.Forest
{
    internal class Path<TKey, TData> where TData : IForestNodeData<TKey, TData>
    {
        #region Constructors

        public Path()
        {
            _list = new List<Node<TKey, TData>>();
        }

        /// <summary>
        /// Copies the node references into a new list, so the two paths share nodes but can be
        /// pushed and popped independently.
        /// </summary>
        public Path(Path<TKey, TData> otherPath)
        {
            _list = new List<Node<TKey, TData>>(otherPath._list.Count);
            _list.AddRange(otherPath._list);
        }

        #endregion

        #region Path setup virtual methods

        public virtual Path<TKey, TData> Clone()
        {
            return new Path<TKey, TData>(this);
        }

        public virtual void Clear()
        {
            _list.Clear();
        }

        public virtual int Count
        {
            get
            {
                return _list.Count;
            }
        }

        public virtual Node<TKey, TData> this[int index]
        {
            get
            {
                return _list[index];
            }
        }

        /// <summary>
        /// On an empty path the index is -1, so Peek, and Pop through it, throw from the list.
        /// </summary>
        public virtual Node<TKey, TData> Peek()
        {
            return _list[_list.Count - 1];
        }

        public virtual void Push(Node<TKey, TData> node)
        {
            _list.Add(node);
        }

        public virtual Node<TKey, TData> Pop()
        {
            Node<TKey, TData> result = Peek();
            _list.RemoveAt(_list.Count - 1);
            return result;
        }

        #endregion

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(256);
            bool first = true;
            // The flag puts "->" only between entries, never before the first one.
            for (int i = 0; i < _list.Count; ++i)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append("->");
                }
                sb.Append(_list[i].Data);
            }

            return sb.ToString();
        }

        #region Private things

        private readonly List<Node<TKey, TData>> _list;

        #endregion
    }
}
