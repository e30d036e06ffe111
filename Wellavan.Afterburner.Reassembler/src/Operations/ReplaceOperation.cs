/*
 * Describes replacing TargetLen characters at TargetPos with UpdateText. It is applied as a plain
 * text replacement through the element's reassembler, or, inside a method with a nonzero last
 * instruction size, as replaced code whose ReplaceCode return value is added to the running
 * address offset.
 */
using System;

namespace Wellavan.Afterburner.Reassembler.Operations
{
    internal sealed class ReplaceOperation : OperationBase
    {
        public readonly String UpdateText;
        public readonly int LastInstructionSize;

        /// <summary>
        /// becomeBranchTarget goes to the base. The short constructor sets it to false and sets
        /// LastInstructionSize to zero, which selects the plain text path.
        /// </summary>
        public ReplaceOperation(int targetPos, int targetLen, String updateText, int lastInstructionSize, bool becomeBranchTarget)
            : base(targetPos, becomeBranchTarget)
        {
            this.TargetLen = targetLen;
            this.UpdateText = updateText;
            this.LastInstructionSize = lastInstructionSize;
        }

        public ReplaceOperation(int targetPos, int targetLen, String updateText)
            : this(targetPos, targetLen, updateText, 0, false)
        {
        }

        public override int TargetLen
        {
            get;
            protected set;
        }

        public override void ApplyTo(Elements.ElementBase element)
        {
            element.Reassembler.ReplaceText(this.TargetPos, this.TargetLen, this.UpdateText);
        }

        public override void ApplyTo(Elements.MethodElement methodElement, int targetAddress, ref int addrOffset)
        {
            // With no last instruction size, addrOffset is left unchanged even when UpdateText
            // differs in length from TargetLen.
            if (this.LastInstructionSize == 0)
            {
                this.ApplyTo(methodElement);
            }
            else
            {
                addrOffset += methodElement.ReplaceCode(this.UpdateText, this.TargetPos, this.TargetLen, targetAddress, this.LastInstructionSize);
            }
        }

        public override String ToString()
        {
            return "ReplaceOperation={" + base.ToString() + ";TargetLen=" + this.TargetLen
                   + ";UpdateText=>>>" + this.UpdateText + "<<<;LastInstructionSize=" + this.LastInstructionSize + "}";
        }
    }
}
