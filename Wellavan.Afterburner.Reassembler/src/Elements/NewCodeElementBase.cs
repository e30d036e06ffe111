/*
 * Base for elements whose operations add new code. Apply runs each operation in order and appends
 * two CRLFs after each one, without the overlap check or exception wrapping of ElementBase.Apply.
 */
using Wellavan.Afterburner.Reassembler.Operations;

namespace Wellavan.Afterburner.Reassembler.Elements
{
	class NewCodeElementBase: ElementBase
	{
        public NewCodeElementBase(IReassembler reassembler, int elementStartPos)
            : base(reassembler, elementStartPos)
        {
        }
		public override void Apply (Wellavan.Afterburner.Reassembler.Operations.OperationsList operations)
		{
			foreach(InsertOperation op in operations)
            {
                op.ApplyTo(this);
                Reassembler.AppendText("\r\n\r\n");
            }
		}
	}
}
