namespace Wellavan.Afterburner.Lib.Elements
{
    /// <summary>
    /// Represents the new members element which has 'inherited' from the class element. New members element inserts new members immediately after their parent
    /// class element.
    /// </summary>
    internal class NewMembersElement : NewCodeElementBase
    {
        public readonly ClassElement ClassElement;

        public NewMembersElement(IReassembler reassembler, int elementStartPos, ClassElement classElement)
            : base(reassembler, elementStartPos)
        {
            // Members are inserted right after this class element.
            ClassElement = classElement;
        }

        public override string ToString()
        {
            return "NewMembersElement={" + base.ToString() + "}";
        }
    }
}
