/*
 * Gives every element of the IL text the reassembler it writes through and the input position
 * where it starts. Apply sorts a batch of operations by target position and rejects an operation
 * that overlaps the one before it. Each remaining operation then applies itself to the element.
 * Errors come out as ReassemblerException, tagged with the element and the position being
 * processed.
 */
using System;
using System.Collections.Generic;

using Wellavan.Afterburner.Lib.Operations;

namespace Wellavan.Afterburner.Lib.Elements
{
    internal abstract class ElementBase
    {
        public readonly IReassembler Reassembler;
        /// <summary>
        /// Position in the reassembler's input where this element begins; Apply reports errors here
        /// if the batch fails before any operation is reached.
        /// </summary>
        public readonly int ElementStartPos;

        protected ElementBase(IReassembler reassembler, int elementStartPos)
        {
            Reassembler = reassembler;
            ElementStartPos = elementStartPos;
        }

        public object Tag
        {
            get;
            set;
        }

        public virtual void Apply(List<OperationBase> operations)
        {
            int currentPosition = ElementStartPos;

            try
            {
                if (operations.Count == 0)
                {
                    return;
                }

                // Nulls sort first. List.Sort is not stable, so operations with equal TargetPos
                // may run in either order.
                operations.Sort(delegate(OperationBase x, OperationBase y)
                {
                    if ((x == null) && (y == null))
                        return 0;
                    else
                    {
                        if (x == null)
                            return -1;
                        else
                        {
                            if (y == null)
                                return 1;
                            else
                                return x.TargetPos != y.TargetPos ? x.TargetPos > y.TargetPos ? 1 : -1 : 0;
                        }
                    }
                });

                OperationBase previousOperation = null;

                foreach (OperationBase currentOperation in operations)
                {
                    // Tracked so that an exception from IsOverlapping or Apply, other than a
                    // ReassemblerException, is wrapped with the position of the operation that
                    // raised it.
                    currentPosition = currentOperation.TargetPos;

                    if (currentOperation.IsOverlapping(previousOperation))
                    {
                        throw new ReassemblerException("Overlapping operations are not supported." +
                                                       "\r\nOperation1: " + previousOperation +
                                                       "\r\nOperation2: " + currentOperation,
                                                       this,
                                                       currentOperation.TargetPos);
                    }

                    previousOperation = currentOperation;

                    currentOperation.Apply(this);
                }
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, this, currentPosition);
            }
        }

        public override string ToString()
        {
            return "ElementBase={ElementStartPos=" + ElementStartPos + "}";
        }
    }
}
