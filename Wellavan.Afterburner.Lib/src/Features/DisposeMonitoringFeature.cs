/*
 * Inserts IL that monitors whether disposable types get disposed, turning each element the scanner
 * reports into insertion operations. The class handler matches the class header against a
 * configured disposable-class pattern and, on success, hangs a ClassElementInfo on its Tag holding
 * the base type. The field, method and new-members handlers read that Tag and pick struct or class
 * variants of the IL from settings. They also record whether a fields block and a parameterless
 * Finalize were seen. The new-members handler reads those flags, so it must run after the class's
 * fields and methods are processed; it then adds a Finalize and a monitor field only where the
 * class lacked them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Wellavan.Afterburner.Lib.Elements;
using Wellavan.Afterburner.Lib.Operations;
using Wellavan.Afterburner.Lib.Properties;

namespace Wellavan.Afterburner.Lib.Features
{
    internal class DisposeMonitoringFeature : FeatureBase
    {
        /// <summary>
        /// Per-class state kept in ClassElement.Tag and shared by the handlers of one class.
        /// </summary>
        private class ClassElementInfo
        {
            /// <summary>
            /// Captured from the class header. It chooses between struct and class IL and is passed
            /// along with each insertion.
            /// </summary>
            public String BaseType { get; set; }

            /// <summary>
            /// Set when an existing parameterless Finalize is instrumented, so no second Finalize
            /// is synthesized.
            /// </summary>
            public Boolean FinalizePresent { get; set; }

            /// <summary>
            /// Set once a fields element is handled, so the monitor field is not added again with
            /// the new members.
            /// </summary>
            public Boolean FieldsPresent { get; set; }
        }

        /// <summary>
        /// The earliest match from the class start decides the outcome: reaching the block start
        /// before a disposable header means the class is not disposable.
        /// </summary>
        private static readonly Regex _disposableInterfaceOrBlockStartRegex = new Regex(
            "(?<DisposableClassGroup>" + Settings.Default.ClassImplementingIDisposableRegex + ")|" +
            "(?<BlockStartGroup>" + Settings.Default.BlockStartRegex + ")",
            RegexOptions.Multiline | RegexOptions.ECMAScript | RegexOptions.Compiled);

        public override bool Process(ClassElement classElement, List<OperationBase> operations)
        {
            // Searches the full IL text starting at this class's own position, so text from
            // earlier classes cannot match.
            Match match = _disposableInterfaceOrBlockStartRegex.Match(classElement.Reassembler.InputIL, classElement.ElementStartPos);

            // Every class body has a block start, so finding neither alternative means the IL is
            // not in the expected shape.
            if (!match.Success)
            {
                throw new ReassemblerException("Beginning of class block is not found", classElement, classElement.ElementStartPos);
            }

            if (match.Groups["DisposableClassGroup"].Success)
            {
                // Only disposable classes get a Tag. The other handlers cast it without checking,
                // so they rely on this having returned true for the same class.
                classElement.Tag = new ClassElementInfo
                {
                    BaseType = match.Groups["BaseType"].Value
                };

                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool Process(FieldsElement fieldsElement, List<OperationBase> operations)
        {
            ClassElementInfo classElementTag = (ClassElementInfo) fieldsElement.ClassElement.Tag;

            // Structs and classes get different field IL from settings.
            if (ClassElement.IsStruct(classElementTag.BaseType))
            {
                operations.Add(new InsertOperation(fieldsElement.ElementStartPos,
                    Settings.Default.DisposeCallMonitorForStructFieldIL));
            }
            else
            {
                operations.Add(new InsertOperation(fieldsElement.ElementStartPos,
                    Settings.Default.DisposeCallMonitorFieldIL));
            }

            classElementTag.FieldsPresent = true;

            return true;
        }

        public override bool Process(MethodElement methodElement, List<OperationBase> operations)
        {
            ClassElementInfo classElementTag = (ClassElementInfo) methodElement.ClassElement.Tag;

            // For struct constructors the IL goes at the method start, while classes use the
            // constructor-specific insertion.
            if (methodElement.MethodName == ".ctor")
            {
                if (ClassElement.IsStruct(classElementTag.BaseType))
                {
                    operations.Add(methodElement.CreateILInsertionAtMethodStart(
                        Settings.Default.DisposeCallMonitorForStructConstructorIL,
                        Settings.Default.DisposeCallMonitorForStructConstructorILMaxStack,
                        Settings.Default.DisposeCallMonitorForStructConstructorILLastInstructionSize,
                        classElementTag.BaseType));
                }
                else
                {
                    OperationBase operation = methodElement.CreateILInsertionAtConstructorStart(
                        Settings.Default.DisposeCallMonitorConstructorIL,
                        Settings.Default.DisposeCallMonitorConstructorILMaxStack,
                        Settings.Default.DisposeCallMonitorConstructorILLastInstructionSize,
                        classElementTag.BaseType);

                    // The constructor insertion may return null, in which case nothing is added
                    // for this constructor.
                    if (operation != null)
                    {
                        operations.Add(operation);
                    }
                }
            }
            else if (methodElement.MethodName == "Dispose")
            {
                // Only a parameterless Dispose on a struct is instrumented here; a class's Dispose
                // gets no insertion from this handler.
                if (String.IsNullOrEmpty(methodElement.MethodArguments) && ClassElement.IsStruct(classElementTag.BaseType))
                {
                    operations.Add(methodElement.CreateILInsertionAtMethodStart(
                        Settings.Default.DisposeCallMonitorForStructDisposeIL,
                        Settings.Default.DisposeCallMonitorForStructDisposeILMaxStack,
                        Settings.Default.DisposeCallMonitorForStructDisposeILLastInstructionSize,
                        classElementTag.BaseType));
                }
            }
            else if (methodElement.MethodName == "Finalize" && String.IsNullOrEmpty(methodElement.MethodArguments))
            {
                // Only the parameterless Finalize counts as the finalizer; overloads with
                // arguments fall through untouched.
                operations.Add(methodElement.CreateILInsertionAtMethodStart(
                    Settings.Default.DisposeCallMonitorUndisposedIL,
                    Settings.Default.DisposeCallMonitorUndisposedILMaxStack,
                    Settings.Default.DisposeCallMonitorUndisposedILLastInstructionSize,
                    classElementTag.BaseType));

                classElementTag.FinalizePresent = true;
            }

            // Returns true for every method, including those left unchanged.
            return true;
        }

        public override bool Process(NewMembersElement newMembersElement, List<OperationBase> operations)
        {
            ClassElementInfo classElementTag = (ClassElementInfo) newMembersElement.ClassElement.Tag;

            // No Finalize is synthesized for structs. A class gets one only if no existing
            // Finalize was instrumented.
            if (!classElementTag.FinalizePresent && !ClassElement.IsStruct(classElementTag.BaseType))
            {
                // This IL is patched with the base type before insertion, unlike the field IL,
                // which is inserted as it is.
                String finalizeIL = newMembersElement.ClassElement.PatchClassReference(
                    Settings.Default.DisposeCallMonitorFinalizeIL, classElementTag.BaseType);

                operations.Add(new InsertOperation(newMembersElement.ElementStartPos, finalizeIL));
            }

            // Covers classes that declared no fields, so such a disposable class still gets the
            // monitor field.
            if (!classElementTag.FieldsPresent)
            {
                if (ClassElement.IsStruct(classElementTag.BaseType))
                {
                    // Both insertions here use the same position, and the Finalize operation is
                    // queued ahead of the field operation.
                    operations.Add(new InsertOperation(newMembersElement.ElementStartPos,
                        Settings.Default.DisposeCallMonitorForStructFieldIL));
                }
                else
                {
                    operations.Add(new InsertOperation(newMembersElement.ElementStartPos,
                        Settings.Default.DisposeCallMonitorFieldIL));
                }
            }

            return true;
        }
    }
}
