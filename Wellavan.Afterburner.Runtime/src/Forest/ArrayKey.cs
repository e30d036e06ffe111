using System;

namespace Wellavan.Afterburner.Runtime.Forest
{
    /// <summary>
    /// An immutable key whose entries are instances of type T, which is of 
    /// reference type (its entries are candidate for equality comparision using Object.ReferenceEquals)
    /// </summary>
    internal class ArrayKey<T> where T : class
    {
        private readonly T[] _array;

        public ArrayKey(T[] array)
        {
            this._array = array;
            // Sorts the caller's array in place without copying it, so the caller must not reuse
            // or change that array afterwards. Sorting needs the elements to be comparable.
            Array.Sort(array);
        }

        public override bool Equals(object that)
        {
            return that is ArrayKey<T> && Equals((ArrayKey<T>) that);
        }

        /// <summary>
        /// Compares by reference, position by position, after both arrays have been sorted. Passing
        /// null throws.
        /// </summary>
        public bool Equals(ArrayKey<T> that)
        {
            if (this._array.Length != that._array.Length)
                return false;

            for (int i = 0; i < this._array.Length; i++)
                if (!ReferenceEquals(this._array[i], that._array[i]))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            // XOR does not depend on order. An empty array hashes to 0, and any element that is
            // null throws.
            int result = 0;
            foreach(T t in _array)
                result ^= t.GetHashCode();
            return result;
        }

        /// <summary>
        /// Two nulls are equal; a null and a key are not.
        /// </summary>
        public static bool operator ==(ArrayKey<T> arrayKey1, ArrayKey<T> arrayKey2)
        { return ReferenceEquals(arrayKey1, null) ? ReferenceEquals(arrayKey2, null) : arrayKey1.Equals((object)arrayKey2); }
        
        public static bool operator !=(ArrayKey<T> arrayKey1, ArrayKey<T> arrayKey2)
        { return !(arrayKey1 == arrayKey2); }
    }
}
