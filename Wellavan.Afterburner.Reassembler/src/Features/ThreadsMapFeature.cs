/*
 * Instruments a method for thread mapping. IL is inserted at the method start, and then the
 * method's IL is scanned with a combined regex for Thread constructor, Start, Interrupt and Abort
 * calls. Each hit is replaced through Utils.ProcessMethodCall by a call into the runtime's
 * ThreadEntries, and each replacement returns the position where the next search starts. The scan
 * stops at the match for the method's return/end, where exit IL is inserted. The variant of that
 * exit IL depends on whether a return was matched and on the return type.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Common.FastRegex;
using Wellavan.Afterburner.Reassembler.Elements;
using Wellavan.Afterburner.Reassembler.Operations;
using Wellavan.Afterburner.Reassembler.Properties;

namespace Wellavan.Afterburner.Reassembler.Features {
	internal class ThreadsMapFeature : FeatureBase {
		private static readonly string THREAD_CTOR_REGEX_TEXT = Utils.GetRegexText("newobj\\s+instance void \\[mscorlib\\]System\\.Threading\\.Thread::\\.ctor");
		private static readonly string THREAD_START_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.Thread::Start");
		private static readonly string THREAD_INTERRUPT_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.Thread::Interrupt");
		private static readonly string THREAD_ABORT_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.Thread::Abort");
		private static readonly string METHOD_END_REGEX_TEXT = Settings.Default.ReturnInstructionRegex;

		/// <summary>
		/// Call templates whose signatures end with the AfterburnerEntryContext parameter appended
		/// by the suffix below.
		/// </summary>
		private static readonly string THREAD_CTOR_IL = GetThreadEntryMethodCallIL("class [mscorlib]System.Threading.Thread ", "ConstructThread(");
		private static readonly string THREAD_START_IL = GetThreadEntryMethodCallIL("void", "StartThread(class [mscorlib]System.Threading.Thread");
		private static readonly string THREAD_INTERRUPT_IL = GetThreadEntryMethodCallIL("void", "InterruptThread(class [mscorlib]System.Threading.Thread");
		private static readonly string THREAD_ABORT_IL = GetThreadEntryMethodCallIL("void", "AbortThread(class [mscorlib]System.Threading.Thread");

		/// <summary>
		/// A local with this name is declared in non-void methods to hold the return value around
		/// the exit IL.
		/// </summary>
		private const string RETURN_VALUE_VARIABLE = "_Wellavan_Afterburner_ReturnValue_";

		private const int METHOD_CALL_IL_LAST_INSTRUCTION_SIZE = 5;
		/// <summary>
		/// The template loads a context string, wraps it in a new AfterburnerEntryContext and calls
		/// the entry method. ldstr and newobj take five bytes each, which places the call at offset
		/// 0x0a.
		/// </summary>
		private const string METHOD_CALL_IL_PREFIX = "      IL_0000:  ldstr      \"_CONTEXT_PLACEHOLDER_\"" + "\r\n" +
		                                             "      IL_0005:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerEntryContext::.ctor(string)" + "\r\n" +
		                                             "      IL_000a:  call ";
		private const string THREAD_ENTRY_METHOD_CALL_IL_INFIX = " [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.ThreadEntries::";
		private const string METHOD_CALL_IL_SUFFIX = "_ARGS_PLACEHOLDER_                      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerEntryContext)" + "\r\n";

		/// <summary>
		/// One literal per regex, listed in the same order as _comboRegexes.
		/// </summary>
		private const string THREAD_CTOR_HINT = "Thread::.ctor";
		private const string THREAD_START_HINT = "Thread::Start";
		private const string THREAD_INTERRUPT_HINT = "Thread::Interrupt";
		private const string THREAD_ABORT_HINT = "Thread::Abort";
		private const string METHOD_END_HINT = "} // end of method";

		private const string THREAD_CTOR_GROUP = "ThreadCtorGroup";
		private const string THREAD_START_GROUP = "ThreadStartGroup";
		private const string THREAD_INTERRUPT_GROUP = "ThreadInterruptGroup";
		private const string THREAD_ABORT_GROUP = "ThreadAbortGroup";
		private const string METHOD_END_GROUP = "MethodEndGroup";

		private static readonly Regex _threadCtorRegex = new Regex("(?<" + THREAD_CTOR_GROUP + ">" + THREAD_CTOR_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
		private static readonly Regex _threadStartRegex = new Regex("(?<" + THREAD_START_GROUP + ">" + THREAD_START_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
		private static readonly Regex _threadInterruptRegex = new Regex("(?<" + THREAD_INTERRUPT_GROUP + ">" + THREAD_INTERRUPT_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
		private static readonly Regex _threadAbortRegex = new Regex("(?<" + THREAD_ABORT_GROUP + ">" + THREAD_ABORT_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
		private static readonly Regex _methodEndRegex = new Regex("(?<"+METHOD_END_GROUP+">" + METHOD_END_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

		private readonly IList<Regex> _comboRegexes = new List<Regex> {
			                                                              _threadCtorRegex,
			                                                              _threadStartRegex,
			                                                              _threadInterruptRegex,
			                                                              _threadAbortRegex,
			                                                              _methodEndRegex
		                                                              };

		private readonly IList<string> _comboHints = new List<string> {
			                                                           THREAD_CTOR_HINT,
			                                                           THREAD_START_HINT,
			                                                           THREAD_INTERRUPT_HINT,
			                                                           THREAD_ABORT_HINT,
			                                                           METHOD_END_HINT
		                                                           };

		private readonly FastComboRegex _threadCallCombo;

		public ThreadsMapFeature() {
			_threadCallCombo = new FastComboRegex(_comboRegexes, _comboHints, 2500, 2500);
		}

		public override bool Process(MethodElement methodElement, OperationsList operations) {
			// Holds the search position, which is also reported if an exception is wrapped.
			int pos = methodElement.ElementStartPos;
			try {
				InsertOperation insertThreadEntriesMethodEnterOp = methodElement.CreateILInsertionAtMethodStart(Settings.Default.ThreadEntriesMethodEnterIL, Settings.Default.ThreadEntriesMethodEnterILMaxStack, Settings.Default.ThreadEntriesMethodEnterILLastInstructionSize, true);
				// A null insertion means this method is not instrumented; false is returned before
				// any operation is added.
				if (insertThreadEntriesMethodEnterOp == null) {
					return false;
				}
				operations.Add(insertThreadEntriesMethodEnterOp);

				FastMatch combinedMatch;
				while (true) {
					combinedMatch = _threadCallCombo.Match(methodElement.Reassembler.InputIL, pos);
					// The combined regex includes the method-end pattern, so a failed match means
					// the method end was never reached.
					if (!combinedMatch.Success) {
						throw new ReassemblerException("Unable to find the method end", methodElement, pos);
					}
					if (combinedMatch.Groups[THREAD_CTOR_GROUP].Success) {
						pos = Utils.ProcessMethodCall(methodElement, combinedMatch, combinedMatch.Groups[0], THREAD_CTOR_IL, METHOD_CALL_IL_LAST_INSTRUCTION_SIZE, null, false, true, operations);
					} else if (combinedMatch.Groups[THREAD_START_GROUP].Success) {
						// Start, Interrupt and Abort pass different flag arguments than the
						// constructor does.
						pos = Utils.ProcessMethodCall(methodElement, combinedMatch, combinedMatch.Groups[0], THREAD_START_IL, METHOD_CALL_IL_LAST_INSTRUCTION_SIZE, null, true, true, operations, true, 0, -1);
					} else if (combinedMatch.Groups[THREAD_INTERRUPT_GROUP].Success) {
						pos = Utils.ProcessMethodCall(methodElement, combinedMatch, combinedMatch.Groups[0], THREAD_INTERRUPT_IL, METHOD_CALL_IL_LAST_INSTRUCTION_SIZE, null, true, true, operations, true, 0, -1);
					} else if (combinedMatch.Groups[THREAD_ABORT_GROUP].Success) {
						pos = Utils.ProcessMethodCall(methodElement, combinedMatch, combinedMatch.Groups[0], THREAD_ABORT_IL, METHOD_CALL_IL_LAST_INSTRUCTION_SIZE, null, true, true, operations, true, 0, -1);
					} else {
						// The method-end group is the only remaining alternative, so the scan
						// stops at that match.
						break;
					}
				}
				methodElement.MaxStackIncrement = Settings.Default.SyncPrimitiveEntriesILMaxStack;
				// When the end match has no Return group, the infinite-method exit IL is used
				// instead of the normal exit IL.
				if (!combinedMatch.Groups["Return"].Success) {
					operations.Add(methodElement.CreateILInsertionAtMethodEnd(Settings.Default.ThreadEntriesInfiniteMethodExitIL, Settings.Default.ThreadEntriesInfiniteMethodExitILMaxStack, Settings.Default.ThreadEntriesInfiniteMethodExitILLastInstructionSize, pos));
				} else if (methodElement.MethodReturnType == "void") {
					operations.Add(methodElement.CreateILInsertionAtMethodEnd(Settings.Default.ThreadEntriesMethodExitIL, Settings.Default.ThreadEntriesMethodExitILMaxStack, Settings.Default.ThreadEntriesMethodExitILLastInstructionSize, pos));
				} else {
					// Non-void methods need a local of the return type so the exit IL can store
					// the return value and reload it.
					methodElement.LocalVariables.Add(methodElement.MethodReturnType + " " + RETURN_VALUE_VARIABLE);
					string opIL = Settings.Default.ThreadEntriesMethodExitWithReturnIL.Replace("_RETURN_VALUE_VARIABLE_PLACEHOLDER_", RETURN_VALUE_VARIABLE);
					operations.Add(methodElement.CreateILInsertionAtMethodEnd(opIL, Settings.Default.ThreadEntriesMethodExitWithReturnILMaxStack, Settings.Default.ThreadEntriesMethodExitWithReturnILLastInstructionSize, pos));
				}
				return true;
			} catch (ReassemblerException) {
				throw;
			} catch (Exception ex) {
				throw new ReassemblerException(ex, methodElement, pos);
			}
		}

		/// <summary>
		/// For example, ("void", "StartThread(class [mscorlib]System.Threading.Thread") yields a
		/// call to ThreadEntries::StartThread whose argument list ends with the args placeholder
		/// followed by the AfterburnerEntryContext parameter.
		/// </summary>
		public static string GetThreadEntryMethodCallIL(string returnType, string methodName) {
			return METHOD_CALL_IL_PREFIX + returnType + THREAD_ENTRY_METHOD_CALL_IL_INFIX + methodName + METHOD_CALL_IL_SUFFIX;
		}
	}
}
