/*
 * Immutable pair with value equality, a hash, and an ordering built from both items through the
 * default object comparers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Wellavan.Afterburner.Common
{
	/// <summary>
	/// Backport of .NET 4.0 class.
	/// </summary>
	public class Tuple<T1, T2> : IComparable
	{
		private readonly T1 m_Item1;
		private readonly T2 m_Item2;

		public Tuple(T1 item1, T2 item2)
		{
			this.m_Item1 = item1;
			this.m_Item2 = item2;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			Tuple<T1, T2> that = obj as Tuple<T1, T2>;
			if (that == null)
			{
				return false;
			}

			// Items are compared as object, so each item's own Equals decides, and two null items
			// count as equal.
			return EqualityComparer<object>.Default.Equals(this.m_Item1, that.m_Item1)
				&& EqualityComparer<object>.Default.Equals(this.m_Item2, that.m_Item2);
		}

		public override int GetHashCode()
		{
			int key1 = EqualityComparer<object>.Default.GetHashCode(this.m_Item1);
			int key2 = EqualityComparer<object>.Default.GetHashCode(this.m_Item2);
			// Computes key1 * 33 XOR key2; for example, hashes 1 and 2 give 33 ^ 2 = 35.
			return ((key1 << 5) + key1) ^ key2;
		}

		public int CompareTo(object obj)
		{
			if (obj == null)
			{
				return 1;
			}

			Tuple<T1, T2> that = obj as Tuple<T1, T2>;
			if (that == null)
			{
				throw new ArgumentException("obj");
			}

			int c = 0;

			// Orders by Item1, then by Item2. An item type without IComparable makes
			// Comparer<object>.Default throw.
			c = Comparer<object>.Default.Compare(this.m_Item1, that.m_Item1);
			if (c != 0)
			{
				return c;
			}

			return Comparer<object>.Default.Compare(this.m_Item2, that.m_Item2);
		}

		/// <summary>
		/// Appends only the items and the closing parenthesis; ToString() supplies the opening one,
		/// giving for example (1, 2).
		/// </summary>
		public string ToString(StringBuilder sb)
		{
			sb.Append(m_Item1);
			sb.Append(", ");
			sb.Append(m_Item2);
			sb.Append(")");
			return sb.ToString();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("(");
			return ToString(sb);
		}

		public T1 Item1
		{
			get { return m_Item1; }
		}

		public T2 Item2
		{
			get { return m_Item2; }
		}
	}
}
