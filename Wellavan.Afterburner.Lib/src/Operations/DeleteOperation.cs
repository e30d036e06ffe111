/*
 * Removes TargetLen characters starting at TargetPos, either from the reassembled IL text through
 * the element's reassembler or from a method body. In the method-body case, the size change that
 * DeleteCode reports is added to addrOffset.
 */
using Wellavan.Afterburner.Lib.Elements;

namespace Wellavan.Afterburner.Lib.Operations {
	sealed internal class DeleteOperation : OperationBase {

		//
		// Constructors
		//
		public DeleteOperation ( int targetPos, int targetLen ) : base(targetPos, false) {
			TargetLen = targetLen;
		}

		//
		// Public methods and properties
		//
		public override int TargetLen { get; protected set; }

		public override void Apply ( ElementBase element ) {
			element.Reassembler.DeleteText(TargetPos, TargetLen);
		}

		public override void Apply ( MethodElement methodElement, int targetAddress, ref int addrOffset ) {
			addrOffset += methodElement.DeleteCode(TargetPos, TargetLen);
		}

		public override string ToString () {
			return "DeleteOperation={" + base.ToString() + ";TargetLen=" + TargetLen + "}";
		}
	}

}
