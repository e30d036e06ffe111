/*
 * A parsed element marking where a class's field declarations begin, kept together with the class
 * element that contains it.
 */
using System;

namespace Wellavan.Afterburner.Lib.Elements
{
    internal class FieldsElement : ElementBase
    {
        /// <summary>
        /// The enclosing class, through which feature handlers reach per-class state such as its
        /// Tag.
        /// </summary>
        public readonly ClassElement ClassElement;

        public FieldsElement(IReassembler reassembler, Int32 elementStartPos, ClassElement classElement)
            : base(reassembler, elementStartPos)
        {
            this.ClassElement = classElement;
        }

        public override string ToString()
        {
            return "FieldsElement={" + base.ToString() + ";ClassElement=" + this.ClassElement + "}";
        }
    }
}
