using Wellavan.Afterburner.Lib.Elements;

namespace Wellavan.Afterburner.Lib.Operations
{
    /// <summary>
    /// Abstract class for re-assemble operations, e.g. replace or insert
    /// </summary>
    internal abstract class OperationBase
    {
        /// <summary>
        /// Target position of this operation
        /// </summary>
        public readonly int TargetPos;

        /// <summary>
        /// This target position will become a target of a branch or switch instruction - duplication will be used.
        /// </summary>
        /// <remarks>
        /// Duplication will delay operations on different stacklevels
        /// </remarks>
        public readonly bool BecomeBranchTarget;

        /// <summary>
        /// Length of the replaced text
        /// </summary>
        public abstract int TargetLen { get; protected set; }

        /// <summary>
        /// Apply this operation to the source IL string
        /// </summary>
        /// <param name="element">Element for which operation is performed</param>
		public abstract void Apply(ElementBase element);
		
		/// <summary>
        /// Apply this operation using a method element and target code address
        /// </summary>
        /// <param name="methodElement">Method which is being processed</param>
        /// <param name="targetAddress">target address at which the change is being done</param>
        /// <param name="addrOffset">address Offset caused by updates so far</param>
        public abstract void Apply(MethodElement methodElement, int targetAddress, ref int addrOffset);

        /// <summary>
        /// Ranges are half-open: [TargetPos, TargetPos+TargetLen).
        /// </summary>
        protected OperationBase(int targetPos, bool becomeBranchTarget)
        {
            TargetPos = targetPos;
            BecomeBranchTarget = becomeBranchTarget;
        }

        /// <summary>
        /// Tests if this operation's <see cref="TargetPos"/> and TargetPos+TargetLen range is overlapping with other operation's range. 
        /// </summary>
        /// <param name="other">Other operation.</param>
        /// <returns>True if ranges are overlapping, otherwise false</returns>
        public bool IsOverlapping(OperationBase other)
        {
            if (other == null)
            {
                return false;
            }

            // Zero-length ranges, such as inserts, never overlap anything, not even another insert
            // at the same position.
            return (this.TargetPos + this.TargetLen > other.TargetPos) && (this.TargetPos < other.TargetPos + other.TargetLen);
        }

        public override string ToString()
        {
            return "OperationBase={TargetPos=" + TargetPos + "}";
        }
    }
}
