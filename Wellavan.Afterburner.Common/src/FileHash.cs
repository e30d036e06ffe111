/*
 * Value type holding the SHA-1 digest of a file's contents, read with shared read access; two
 * hashes compare equal when every byte matches, so files with the same contents give equal
 * FileHash values.
 */
using System.IO;
using System.Security.Cryptography;

namespace Wellavan.Afterburner.Common
{
	public struct FileHash
	{
		readonly byte[] _hash;

		public FileHash(string filePath)
		{
			using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (SHA1 sha1 = SHA1.Create())
				{
					sha1.ComputeHash(fs);
					// The digest is copied into an array owned by this value before the SHA1
					// object is disposed.
					_hash = (byte[])sha1.Hash.Clone();
				}
			}
		}

		public override bool Equals(object that)
		{
			if (!(that is FileHash))
			{
				return false;
			}

			return Equals((FileHash)that);
		}

		public bool Equals(FileHash that)
		{
			if (_hash.Length != that._hash.Length)
			{
				return false;
			}

			for (int i = 0; i < _hash.Length; ++i)
			{
				if (_hash[i] != that._hash[i])
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			// XOR of all digest bytes, so the result always lies in 0 to 255.
			int xor = 0;
			foreach (byte b in _hash)
			{
				xor ^= b.GetHashCode();
			}
			return xor;
		}

		public static bool operator ==(FileHash fileHash1, FileHash fileHash2)
		{
			return fileHash1.Equals(fileHash2);
		}

		public static bool operator !=(FileHash fileHash1, FileHash fileHash2)
		{
			return !(fileHash1 == fileHash2);
		}
	}
}
