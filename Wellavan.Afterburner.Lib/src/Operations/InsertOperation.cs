/*
 * Queues text to be added at a position without removing anything. It is applied either as a plain
 * text insert or through the method's code insertion when an instruction size is given.
 */
using Wellavan.Afterburner.Lib.Elements;

namespace Wellavan.Afterburner.Lib.Operations
{
    internal sealed class InsertOperation : OperationBase
    {
        /// <summary>
        /// Updated text
        /// </summary>
        public readonly string UpdateText;

        /// <summary>
        /// Size of the last instruction of update IL - will be used to delay inserting operations on the same stacklevel
        /// </summary>
        public readonly int LastInstructionSize;

        public InsertOperation(int targetPos, string updateText, int lastInstructionSize, bool becomeBranchTarget)
            : base(targetPos, becomeBranchTarget)
        {
            UpdateText = updateText;
            LastInstructionSize = lastInstructionSize;
        }

        public InsertOperation(int targetPos, string updateText)
            : this(targetPos, updateText, 0, false)
        {
        }

        /// <summary>
        /// Always zero; the setter ignores assignments. With zero length, IsOverlapping is true
        /// only when this position lies strictly inside another operation's range. An insert at 5
        /// overlaps a replace at 3 of length 5, an insert at 3 does not, and two inserts never
        /// overlap.
        /// </summary>
        public override int TargetLen
        {
            get { return 0; }
            protected set
            {
            }
        }

        public override void Apply(ElementBase element)
        {
            element.Reassembler.InsertText(TargetPos, UpdateText);
        }

        public override void Apply(MethodElement methodElement, int targetAddress, ref int addrOffset)
        {
            // A zero size, the default of the two-argument constructor, takes the plain text path
            // and leaves addrOffset unchanged; otherwise the value InsertCode returns is added to
            // the running offset.
            if (LastInstructionSize == 0)
            {
                Apply(methodElement);
            }
            else
            {
                addrOffset += methodElement.InsertCode(UpdateText, targetAddress, this.LastInstructionSize);
            }
        }

        public override string ToString()
        {
            return "InsertOperation={" + base.ToString() + ";UpdateText=>>>" + UpdateText + "<<<;" + 
                "LastInstructionSize=" + LastInstructionSize + "}";
        }
    }
}
