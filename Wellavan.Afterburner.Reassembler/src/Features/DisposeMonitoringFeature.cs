/*
 * Adds IL that tracks whether instances of disposable classes and structs get disposed.
 * Process(ClassElement) decides from the class header whether a type qualifies, and for those it
 * stores a fresh ClassElementInfo in Tag. The fields, method and new-members overloads then read
 * that Tag with an unchecked cast, so they depend on the class overload having run first. Fields
 * and constructors always get monitor IL, while struct Dispose and class Finalize methods get
 * start-of-method IL. At the new-members position the code supplies a Finalize or a monitor field
 * only when the earlier passes did not already produce one.
 */
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Reassembler.Elements;
using Wellavan.Afterburner.Reassembler.Operations;
using Wellavan.Afterburner.Reassembler.Properties;

namespace Wellavan.Afterburner.Reassembler.Features {
	internal class DisposeMonitoringFeature : FeatureBase {
		/// <summary>
		/// Per-class flags that carry information from the method and fields passes to the
		/// new-members pass, so a Finalize or monitor field is not added twice.
		/// </summary>
		private class ClassElementInfo {
			public bool FinalizePresent {
				get; set;
			}

			public bool FieldsPresent {
				get; set;
			}
		}

		/// <summary>
		/// The two alternatives are searched together from the class start, so the earliest hit
		/// decides. The disposable group succeeds only if its pattern appears before the first
		/// block opener, that is, in the class header rather than inside the body.
		/// </summary>
		private static readonly Regex _disposableInterfaceOrBlockStartRegex = new Regex("(?<DisposableClassGroup>" + Settings.Default.ClassImplementingIDisposableRegex + ")"
		                                                                                + "|(?<BlockStartGroup>" + Settings.Default.BlockStartRegex + ")",
		                                                                                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

		public override bool Process(ClassElement classElement, OperationsList operations) {
			Match disposableInterfaceOrBlockStartMatch = _disposableInterfaceOrBlockStartRegex.Match(classElement.Reassembler.InputIL, classElement.ElementStartPos);
			// Neither alternative occurring anywhere after the class start means the class body
			// cannot be located.
			if (!disposableInterfaceOrBlockStartMatch.Success) {
				throw new ReassemblerException("Beginning of class block is not found", classElement, classElement.ElementStartPos);
			}

			// Only disposable classes get a Tag and return true; any other class returns false
			// with no Tag set.
			if (disposableInterfaceOrBlockStartMatch.Groups["DisposableClassGroup"].Success) {
				classElement.Tag = new ClassElementInfo();
				return true;
			}

			return false;
		}

		public override bool Process(FieldsElement fieldsElement, OperationsList operations) {
			var classElementInfo = (ClassElementInfo) fieldsElement.ClassElement.Tag;
			// Structs and classes use different field IL templates; the new-members overload below
			// makes the same choice.
			if (fieldsElement.ClassElement.IsStruct()) {
				operations.Add(new InsertOperation(fieldsElement.ElementStartPos, Settings.Default.DisposeCallMonitorForStructFieldIL));
			} else {
				operations.Add(new InsertOperation(fieldsElement.ElementStartPos, Settings.Default.DisposeCallMonitorFieldIL));
			}
			// Recorded so the new-members pass does not insert a second monitor field.
			classElementInfo.FieldsPresent = true;
			return true;
		}

		public override bool Process(MethodElement methodElement, OperationsList operations) {
			var classElementInfo = (ClassElementInfo) methodElement.ClassElement.Tag;
			OperationBase operation = null;
			if (methodElement.MethodName == ".ctor") {
				if (methodElement.ClassElement.IsStruct()) {
					operation = methodElement.CreateILInsertionAtMethodStart(Settings.Default.DisposeCallMonitorForStructConstructorIL, Settings.Default.DisposeCallMonitorForStructConstructorILMaxStack, Settings.Default.DisposeCallMonitorForStructConstructorILLastInstructionSize);
				} else {
					operation = methodElement.CreateILInsertionAtMethodStart(Settings.Default.DisposeCallMonitorConstructorIL, Settings.Default.DisposeCallMonitorConstructorILMaxStack, Settings.Default.DisposeCallMonitorConstructorILLastInstructionSize);
				}
			} else if (methodElement.MethodName == "Dispose") {
				// Only a non-static struct Dispose whose MethodArguments has exactly one entry is
				// instrumented; a class's Dispose gets nothing here.
				if (!methodElement.IsStatic && methodElement.MethodArguments.Count == 1 && methodElement.ClassElement.IsStruct()) {
					operation = methodElement.CreateILInsertionAtMethodStart(Settings.Default.DisposeCallMonitorForStructDisposeIL, Settings.Default.DisposeCallMonitorForStructDisposeILMaxStack, Settings.Default.DisposeCallMonitorForStructDisposeILLastInstructionSize);
				}
			} else if (methodElement.MethodName == "Finalize" && !methodElement.IsStatic && methodElement.MethodArguments.Count == 1) {
				operation = methodElement.CreateILInsertionAtMethodStart(Settings.Default.DisposeCallMonitorUndisposedIL, Settings.Default.DisposeCallMonitorUndisposedILMaxStack, Settings.Default.DisposeCallMonitorUndisposedILLastInstructionSize);
				// Marks that the class already has a Finalize, so none is generated at the
				// new-members position.
				classElementInfo.FinalizePresent = true;
			}

			if (operation != null) {
				operations.Add(operation);
			}

			return true;
		}

		public override bool Process(NewMembersElement newMembersElement, OperationsList operations) {
			var classElementInfo = (ClassElementInfo) newMembersElement.ClassElement.Tag;
			// Classes without their own Finalize get a generated one, with the class reference
			// patched into the template; structs never get one.
			if (!classElementInfo.FinalizePresent && !newMembersElement.ClassElement.IsStruct()) {
				string finalizeIL = newMembersElement.ClassElement.PatchClassReference(Settings.Default.DisposeCallMonitorFinalizeIL);
				operations.Add(new InsertOperation(newMembersElement.ElementStartPos, finalizeIL));
			}
			// When no fields element was processed for this type, the monitor field is inserted
			// here instead, with the same struct/class choice.
			if (!classElementInfo.FieldsPresent) {
				if (newMembersElement.ClassElement.IsStruct()) {
					operations.Add(new InsertOperation(newMembersElement.ElementStartPos, Settings.Default.DisposeCallMonitorForStructFieldIL));
				} else {
					operations.Add(new InsertOperation(newMembersElement.ElementStartPos, Settings.Default.DisposeCallMonitorFieldIL));
				}
			}
			return true;
		}
	}
}
