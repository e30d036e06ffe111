using System;
using Wellavan.Afterburner.Lib.Elements;

namespace Wellavan.Afterburner.Lib
{
    public class ReassemblerException : Exception
    {
        private const int DEFAULT_EXCERPT_LEN = 10000;

        /// <summary>
        /// Where was the exception thrown inside the IL?
        /// </summary>
        public readonly string CodeExcerpt;

        /// <summary>
        /// The offset of the position where the exception was caught, inside the excerpt
        /// </summary>
        public readonly int ExcerptOffset;

        public readonly string FilePath;

        /// <summary>
        /// Wraps the error reported to the function 
        /// </summary>
        /// <param name="message">Normal Exception message</param>
        /// <param name="codeExcerpt">Where was the exception thrown (can be truncated)</param>
        /// <param name="excerptOffset">Position of the exception in ExcerptOffset</param>
        internal ReassemblerException(string message, string codeExcerpt, int excerptOffset)
            : this(message, null, codeExcerpt, excerptOffset)
        {
        }

        internal ReassemblerException(Exception innerException, string codeExcerpt, int excerptOffset)
            : this("See inner exception", innerException, codeExcerpt, excerptOffset)
        {
        }

        internal ReassemblerException(string message, Exception innerException, string codeExcerpt, int excerptOffset)
            : base(message, innerException)
        {
            CodeExcerpt = codeExcerpt;
            ExcerptOffset = excerptOffset;
        }

        internal ReassemblerException(string message, ElementBase elementBase, int currentPosition)
            : this(message, null, elementBase, currentPosition)
        {
        }

        internal ReassemblerException(Exception innerException, ElementBase elementBase, int currentPosition)
            : this("See inner exception", innerException, elementBase, currentPosition)
        {
        }

        internal ReassemblerException(string message, Exception innerException, ElementBase elementBase, int currentPosition)
            : base(message, innerException)
        {
            // The excerpt always starts at the element start and runs 10000 characters past the
            // error position. For example, element at 100 and error at 250 give Substring(100,
            // 10150) with an offset of 150. Near the end of the input it runs to the end instead.
            CodeExcerpt = currentPosition + DEFAULT_EXCERPT_LEN > elementBase.Reassembler.InputIL.Length
                              ? elementBase.Reassembler.InputIL.Substring(elementBase.ElementStartPos)
                              : elementBase.Reassembler.InputIL.Substring(elementBase.ElementStartPos, (currentPosition - elementBase.ElementStartPos) + DEFAULT_EXCERPT_LEN);
            ExcerptOffset = currentPosition - elementBase.ElementStartPos;
        }

        internal ReassemblerException(string message, string filePath)
            : base(message)
        {
            FilePath = filePath;
        }
    }
}
