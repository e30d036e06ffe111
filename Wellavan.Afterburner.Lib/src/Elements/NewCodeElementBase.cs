/*
 * Applies each operation to this element in list order, with no sorting or overlap check, and
 * appends two line breaks after each one.
 */
using System.Collections.Generic;

using Wellavan.Afterburner.Lib.Operations;

namespace Wellavan.Afterburner.Lib.Elements
{
    internal class NewCodeElementBase : ElementBase
    {
        public NewCodeElementBase(IReassembler reassembler,
                                  int elementStartPos)
            : base(reassembler, elementStartPos) { }

        public override void Apply(List<OperationBase> operations)
        {
            // Each entry must be an InsertOperation; the foreach casts it.
            foreach (InsertOperation operation in operations)
            {
                operation.Apply(this);

                Reassembler.AppendText("\r\n\r\n");
            }
        }
    }
}
