using System;
using System.Collections;
using System.Collections.Generic;


namespace Wellavan.Afterburner.Common
{
	#region class HashSet<T>

	/// <summary>
	/// Backport of .NET 3.5 class into .NET 2.0.
	/// Uses Dictionary instead of array of slots, thus being simple wrapper.
	/// </summary>
	[Serializable]
	public class HashSet<T> : ICollection<T>, IEnumerable<T>, IEnumerable
	{
		/// <summary>
		/// Items are the dictionary keys and the int value is never read. A null item throws,
		/// because Dictionary keys cannot be null.
		/// </summary>
		readonly Dictionary<T, int> _dictionary = new Dictionary<T, int>();
		const int IRRELEVANT = 0;

		public HashSet()
		{

		}

		public HashSet(IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}
			UnionWith(collection);
		}

		/// <summary>
		/// An existing item leaves the set unchanged and returns false.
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
			_dictionary[item] = IRRELEVANT; // always work in Dictionary (this method in .NET 3.5 ignores addition if the item is already present in the set)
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

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return _dictionary.Keys.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _dictionary.Keys.GetEnumerator();
		}

		/// <summary>
		/// Returns early at an item of other that this set lacks; repeated items count once. For
		/// example, {a, b} against [b, a, a] gives true, while [a, a] gives false.
		/// </summary>
		public bool SetEquals(IEnumerable<T> other)
		{
			HashSet<T> seen = new HashSet<T>();
			foreach (T item in other)
			{
				if (!Contains(item))
				{
					// we detected that it can't be equal: so bailing out here
					return false;
				}
				seen.Add(item);
			}

			return seen.Count == Count;
		}

		/// <summary>
		/// Items already present are overwritten, so Count grows only by new items.
		/// </summary>
		public void UnionWith(IEnumerable<T> other)
		{
			foreach (T item in other)
			{
				_dictionary[item] = IRRELEVANT;
			}
		}
	}

	#endregion class HashSet<T>
}
