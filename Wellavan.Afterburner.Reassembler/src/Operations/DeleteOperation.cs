/*
 * Describes removal of TargetLen characters starting at TargetPos. It is never marked as a branch
 * target. Plain element text is edited through the element's reassembler, while inside a method
 * the return value of DeleteCode is added to the running address offset.
 */
using System;

namespace Wellavan.Afterburner.Reassembler.Operations
{
    internal sealed class DeleteOperation : OperationBase
    {
        public DeleteOperation(int targetPos, int targetLen)
            : base(targetPos, false)
        {
            this.TargetLen = targetLen;
        }

        public override int TargetLen
        {
            get;
            protected set;
        }

        public override void ApplyTo(Elements.ElementBase element)
        {
            element.Reassembler.DeleteText(this.TargetPos, this.TargetLen);
        }

        public override void ApplyTo(Elements.MethodElement methodElement, int targetAddress, ref int addrOffset)
        {
            // targetAddress is not used here, so the offset change comes only from what DeleteCode
            // returns.
            addrOffset += methodElement.DeleteCode(this.TargetPos, this.TargetLen);
        }

        public override String ToString()
        {
            return "DeleteOperation={" + base.ToString() + ";TargetLen=" + this.TargetLen + "}";
        }
    }
}
