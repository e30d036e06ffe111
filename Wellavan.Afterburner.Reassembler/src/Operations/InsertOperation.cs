/*
 * Describes insertion of UpdateText at TargetPos as a zero-length edit. It is applied as a plain
 * text insert, or, inside a method with a known last instruction size, as inserted code that can
 * shift later addresses.
 */
using System;

namespace Wellavan.Afterburner.Reassembler.Operations
{
    internal sealed class InsertOperation : OperationBase
    {
        public readonly String UpdateText;
        /// <summary>
        /// Zero selects the plain text path in the method form of ApplyTo.
        /// </summary>
        public readonly int LastInstructionSize;

        public InsertOperation(int targetPos, String updateText, int lastInstructionSize, bool becomeBranchTarget = false)
            : base(targetPos, becomeBranchTarget)
        {
            this.UpdateText = updateText;
            this.LastInstructionSize = lastInstructionSize;
        }

        public InsertOperation(int targetPos, String updateText)
            : this(targetPos, updateText, 0, false)
        {
        }

        /// <summary>
        /// Always zero, so an insert only overlaps an edit whose span strictly contains TargetPos.
        /// The setter discards any value.
        /// </summary>
        public override int TargetLen
        {
            get { return 0; }
            protected set { }
        }

        public override void ApplyTo(Elements.ElementBase element)
        {
            element.Reassembler.InsertText(this.TargetPos, this.UpdateText);
        }

        public override void ApplyTo(Elements.MethodElement methodElement, int targetAddress, ref int addrOffset)
        {
            // Without a last instruction size, the text is inserted as is and addrOffset stays
            // unchanged.
            if (this.LastInstructionSize == 0)
            {
                this.ApplyTo(methodElement);
            }
            else
            {
                addrOffset += methodElement.InsertCode(this.UpdateText, targetAddress, this.LastInstructionSize);
            }
        }

        public override String ToString()
        {
            return "InsertOperation={" + base.ToString() + ";UpdateText=>>>" + this.UpdateText
                   + "<<<;LastInstructionSize=" + this.LastInstructionSize + "}";
        }
    }
}
