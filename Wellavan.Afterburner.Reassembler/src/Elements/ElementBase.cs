/*
 * Base for the parts of the IL text that features work on: each one holds the reassembler and its
 * start offset in InputIL. Apply runs a list of operations against the element in list order. It
 * refuses an operation that overlaps the one before it, and turns any other failure into a
 * ReassemblerException that carries the element and the position being worked on.
 */
using System;

using Wellavan.Afterburner.Reassembler.Operations;

namespace Wellavan.Afterburner.Reassembler.Elements
{
    internal abstract class ElementBase
    {
        /// <summary>
        /// Offset in Reassembler.InputIL where the element starts; the searches in ClassElement and
        /// AssemblyReferencesElement begin here.
        /// </summary>
        public readonly int ElementStartPos;

        public readonly IReassembler Reassembler;

        protected ElementBase(IReassembler reassembler, int elementStartPos)
        {
            Reassembler = reassembler;
            ElementStartPos = elementStartPos;
        }

        public object Tag { get; set; }

        public virtual void Apply(OperationsList operations)
        {
            int currentPosition = ElementStartPos;
            try
            {
                // An empty list does nothing.
                if (operations.Count == 0)
                {
                    return;
                }

                OperationBase prev = null;

                // Each operation is compared only with the one applied just before it, so the
                // overlap check depends on the order of the list.
                foreach (OperationBase op in operations)
                {
                    // Set before any work on the operation, so a wrapped exception reports that
                    // operation's TargetPos.
                    currentPosition = op.TargetPos;

                    if (op.IsOverlapping(prev))
                    {
                        throw new ReassemblerException("Overlapping operations are not supported.\r\nOperation1: " + prev + "\r\nOperation2: " + op, this, op.TargetPos);
                    }

                    prev = op;

                    op.ApplyTo(this);
                }
            }
            catch (ReassemblerException)
            {
                // This exception already carries its element and position, so it passes through
                // unchanged instead of being wrapped again.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with this element and the position of the operation
                // in progress, or with ElementStartPos if it happened before the first operation.
                throw new ReassemblerException(ex, this, currentPosition);
            }
        }

        #region ToString

        public override string ToString()
        {
            return "ElementBase={ElementStartPos=" + ElementStartPos + "}";
        }
        #endregion
    }
}
