namespace Wellavan.Afterburner.Lib.Elements
{
    /// <summary>
    /// Represents the new classes element which stands before the first class element so that Wellavan.Afterburner can
    /// insert a few new classes there
    /// </summary>
    internal class NewClassesElement : NewCodeElementBase
    {
        /// <summary>
        /// Holds only a position. Features such as deadlock detection insert whole classes at it.
        /// </summary>
        public NewClassesElement(IReassembler reassembler, int elementStartPos)
            : base(reassembler, elementStartPos)
        {
        }

        public override string ToString()
        {
            return "NewClassesElement={" + base.ToString() + "}";
        }
    }
}
