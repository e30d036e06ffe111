/*
 * Reports reassembly failures together with a piece of the IL text and an offset into it, which
 * are handed to CodeException. The element-based constructors cut that piece from the
 * reassembler's input, starting at the element.
 */
namespace Wellavan.Afterburner.Reassembler
{
    using System;
    using Wellavan.Afterburner.Common;
    using Wellavan.Afterburner.Reassembler.Elements;

    public class ReassemblerException : CodeException
    {
        private const int DEFAULT_EXCERPT_LEN = 10000;

        public ReassemblerException(string message, string codeExcerpt, int excerptOffset)
            : base(message, codeExcerpt, excerptOffset)
        { }

        public ReassemblerException(Exception innerException, string codeExcerpt, int excerptOffset)
            : base(innerException, codeExcerpt, excerptOffset)
        { }

        public ReassemblerException(string message, Exception innerException, string codeExcerpt, int excerptOffset)
            : base(message, innerException, codeExcerpt, excerptOffset)
        { }

        public ReassemblerException(string message, string filePath)
            : base(message, filePath)
        { }

        internal ReassemblerException(string message, ElementBase elementBase, int currentPosition)
            : this(message, null, elementBase, currentPosition)
        { }

        internal ReassemblerException(Exception innerException, ElementBase elementBase, int currentPosition)
            : this("See inner exception", innerException, elementBase, currentPosition)
        { }

        /// <summary>
        /// The excerpt runs from the element start to 10000 characters past currentPosition, or to
        /// the end of the input if that is shorter. The offset is currentPosition minus the element
        /// start. Example: start 1000, position 1200 and an input 50000 long give characters 1000
        /// to 11199 and offset 200.
        /// </summary>
        internal ReassemblerException(string message, Exception innerException, ElementBase elementBase, int currentPosition)
            : base(message, innerException, currentPosition + DEFAULT_EXCERPT_LEN > elementBase.Reassembler.InputIL.Length
                ? elementBase.Reassembler.InputIL.Substring(elementBase.ElementStartPos)
                : elementBase.Reassembler.InputIL.Substring(
                    elementBase.ElementStartPos, currentPosition - elementBase.ElementStartPos + DEFAULT_EXCERPT_LEN),
                currentPosition - elementBase.ElementStartPos)
        { }
    }
}
