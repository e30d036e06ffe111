/*
 * Common base for the edits: each has a start position, a length supplied by the subclass, and two
 * forms of ApplyTo. One form edits plain element text, and the other edits method code and reports
 * address shifts through addrOffset.
 */
using System;

using Wellavan.Afterburner.Reassembler.Elements;

namespace Wellavan.Afterburner.Reassembler.Operations
{
    internal abstract class OperationBase
    {
        public readonly int TargetPos;
        public readonly bool BecomeBranchTarget;

        public abstract int TargetLen { get; protected set; }

        public abstract void ApplyTo(ElementBase element);

        public abstract void ApplyTo(MethodElement methodElement, int targetAddress, ref int addrOffset);

        protected OperationBase(int targetPos, bool becomeBranchTarget)
        {
            this.TargetPos = targetPos;
            this.BecomeBranchTarget = becomeBranchTarget;
        }

        /// <summary>
        /// Treats each edit as the half-open span [TargetPos, TargetPos + TargetLen). For example,
        /// a span at 10 of length 5 overlaps one starting at 14 but not one starting at 15, and two
        /// zero-length edits at the same position never overlap.
        /// </summary>
        public bool IsOverlapping(OperationBase other)
        {
            if (other == null)
            {
                return false;
            }

            return (this.TargetPos + this.TargetLen) > other.TargetPos && this.TargetPos < (other.TargetPos + other.TargetLen);
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override String ToString()
        {
            return "OperationBase={TargetPos=" + this.TargetPos + "}";
        }
    }
}
