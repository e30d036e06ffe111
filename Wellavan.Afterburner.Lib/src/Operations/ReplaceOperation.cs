using Wellavan.Afterburner.Lib.Elements;

namespace Wellavan.Afterburner.Lib.Operations
{
    /// <summary>
    /// Operation to replace certain length string by a new string
    /// </summary>
    internal sealed class ReplaceOperation : OperationBase
    {
        /// <summary>
        /// Updated text
        /// </summary>
        public readonly string UpdateText;

        /// <summary>
        /// Size of the last instruction of update IL - will be used to delay inserting operations on the same stacklevel
        /// </summary>
        public readonly int LastInstructionSize;

        public ReplaceOperation(int targetPos, int targetLen, string updateText, int lastInstructionSize, bool becomeBranchTarget)
            : base(targetPos, becomeBranchTarget)
        {
            TargetLen = targetLen;
            UpdateText = updateText;
            LastInstructionSize = lastInstructionSize;
        }

        public ReplaceOperation(int targetPos, int targetLen, string updateText)
            : this(targetPos, targetLen, updateText, 0, false)
        {
        }

        /// <summary>
        /// Length of the replaced text
        /// </summary>
        public override int TargetLen { get; protected set; }

        public override void Apply(ElementBase element)
        {
            element.Reassembler.ReplaceText(TargetPos, TargetLen, UpdateText);
        }

        public override void Apply(MethodElement methodElement, int targetAddress, ref int addrOffset)
        {
            // A size of 0 means plain text replacement with no address offset bookkeeping.
            if (LastInstructionSize == 0)
            {
                Apply(methodElement);
            }
            else
            {
                addrOffset += methodElement.ReplaceCode(UpdateText, TargetPos, TargetLen, targetAddress, this.LastInstructionSize);
            }
        }

        public override string ToString()
        {
            return "ReplaceOperation={" + base.ToString() + ";TargetLen=" + TargetLen + ";UpdateText=>>>" + UpdateText + "<<<;" +
                "LastInstructionSize=" + LastInstructionSize + "}";
        }
    }
}
