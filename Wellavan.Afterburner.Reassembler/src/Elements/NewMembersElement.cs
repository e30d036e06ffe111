/*
 * Element for new members added to a class, holding that ClassElement. It inherits the Apply of
 * NewCodeElementBase, which appends each insert followed by blank lines, and its ToString leaves
 * the class out.
 */
using Wellavan.Afterburner.Reassembler.Operations;

namespace Wellavan.Afterburner.Reassembler.Elements
{
    internal class NewMembersElement : NewCodeElementBase
    {
        public readonly ClassElement ClassElement;

        public NewMembersElement(IReassembler reassembler, int elementStartPos, ClassElement classElement)
            : base(reassembler, elementStartPos)
        {
            ClassElement = classElement;
        }

        #region ToString
        public override string ToString()
        {
            return "NewMembersElement={" + base.ToString() + "}";
        }
        #endregion
    }
}
