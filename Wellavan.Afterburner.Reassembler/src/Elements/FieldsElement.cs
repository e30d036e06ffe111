/*
 * Element for a class's fields in the IL text, holding the ClassElement it belongs to; it adds
 * nothing to ElementBase except a ToString that prints a null class as empty.
 */
namespace Wellavan.Afterburner.Reassembler.Elements
{
    internal class FieldsElement : ElementBase
    {
        public readonly ClassElement ClassElement;

        public FieldsElement(IReassembler reassembler, int elementStartPos, ClassElement classElement)
            : base(reassembler, elementStartPos)
        {
            ClassElement = classElement;
        }

        #region ToString

        public override string ToString()
        {
            return "FieldsElement={" + base.ToString() + ";ClassElement=" + (ClassElement == null ? null : ClassElement.ToString()) + "}";
        }
        #endregion
    }
}
