/*
 * Exception that points at faulty code in one of two ways: either a code excerpt plus the offset
 * of the problem within it, or the path of a file. CompileTimeLogger writes out the excerpt or
 * copies the file.
 */
using System;

namespace Wellavan.Afterburner.Common
{
	public class CodeException : Exception
	{
		public readonly string CodeExcerpt;
		// where problem occurs in code excerpt string
		public readonly int ExcerptOffset;
		// reference to external file in case it is used
		public readonly string FilePath;
		public CodeException(string message, string codeExcerpt, int excerptOffset)
			: this(message, null, codeExcerpt, excerptOffset) { }
		public CodeException(Exception innerException, string codeExcerpt, int excerptOffset)
			: this("See inner exception", innerException, codeExcerpt, excerptOffset) { }
		public CodeException(string message, Exception innerException, string codeExcerpt, int excerptOffset)
			: base(message, innerException)
		{
			CodeExcerpt = codeExcerpt;
			ExcerptOffset = excerptOffset;
		}

		/// <summary>
		/// The file path constructors leave CodeExcerpt null and ExcerptOffset 0, which is what
		/// makes CompileTimeLogger copy the file instead of writing an excerpt.
		/// </summary>
		public CodeException(string message, string filePath)
			: base(message)
		{
			FilePath = filePath;
		}
		public CodeException(string message, Exception innerException, string filePath)
			: base(message, innerException)
		{
			FilePath = filePath;
		}
	}
}
