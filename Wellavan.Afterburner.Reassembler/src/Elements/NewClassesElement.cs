/*
 * Describes a new-classes element by passing the reassembler and start position to its base class
 * and wrapping the base description in its own label.
 */
using Wellavan.Afterburner.Reassembler;

namespace Wellavan.Afterburner.Reassembler.Elements
{
   class NewClassesElement : NewCodeElementBase
   {
      public NewClassesElement(
         IReassembler reassembler,
         int elementStartPos
         ) : base(reassembler, elementStartPos)
      {
      }


      public override string ToString()
      {
         return "NewClassesElement={" + base.ToString() + "}";
      }
   }
}
