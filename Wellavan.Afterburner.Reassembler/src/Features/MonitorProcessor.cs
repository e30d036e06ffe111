/*
 * Rewrites the Monitor Enter, TryEnter and Exit calls of a single method. The caller feeds
 * combined regex matches in text order and finally calls ProcessMethodEnd once. Enter calls that
 * are followed by try, and Exit calls that are followed by endfinally, are bracketed with
 * before/after IL that uses numbered nesting-state and temp-lock locals. Other calls are replaced
 * through Utils.ProcessMethodCall. All edits accumulate in _newOperations, and a stack plus two
 * depth counters check that enters and exits pair up. ProcessMethodEnd declares as many locals as
 * the deepest nesting reached, and RestartIgnoringTryFinallyBlocks wipes all state so the method
 * can be processed again using only plain call replacement.
 */
using System;
using System.Collections.Generic;

using Wellavan.Afterburner.Common.FastRegex;
using Wellavan.Afterburner.Reassembler.Elements;
using Wellavan.Afterburner.Reassembler.Operations;
using Wellavan.Afterburner.Reassembler.Properties;

namespace Wellavan.Afterburner.Reassembler.Features {
	internal class MonitorProcessor {
		/// <summary>
		/// The message is prefixed with the assembly name in brackets, then namespace/class, method
		/// name and arguments, so the faulty method can be identified.
		/// </summary>
		public class MonitorMisuseException : Exception {
			public MonitorMisuseException(string message, MethodElement methodElement) : base("[" + methodElement.Reassembler.AssemblyName + "]" + methodElement.ClassElement.NamespaceAndNestedClassName + "." + methodElement.MethodName
			                                                                                  + "(" + methodElement.MethodArguments + "): " + message) {
			}
		}

		/// <summary>
		/// One entry is pushed for each try-bracketed Enter and each TryEnter. A later endfinally
		/// Exit pops it to learn which depth counters to decrement.
		/// </summary>
		private class LockNestingInfo {
			public readonly bool UsedStateLocalVarNestingLevel;
			public readonly bool UsedTempLockLocalVarNestingLevel;

			public LockNestingInfo(bool usedStateLocalVarNestingLevel, bool usedTempLockLocalVarNestingLevel) {
				UsedStateLocalVarNestingLevel = usedStateLocalVarNestingLevel;
				UsedTempLockLocalVarNestingLevel = usedTempLockLocalVarNestingLevel;
			}
		}

		/// <summary>
		/// A call instruction with a four-byte method token occupies five bytes of CIL.
		/// </summary>
		private const int    METHOD_CALL_IL_LAST_INSTRUCTION_SIZE = 5;
		/// <summary>
		/// The current nesting depth is appended to this prefix, giving locals such as ...State0
		/// and ...State1.
		/// </summary>
		private const string LOCK_NESTING_LEVEL_STATE_PREFIX = "_Wellavan_Afterburner_LockNestingLevelState";
		private const string TEMP_LOCK_PREFIX = "_Wellavan_Afterburner_TempLock";

		private readonly string MONITOR_ENTER_IL     = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "MonitorEnter(");
		private readonly string MONITOR_TRY_ENTER_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "MonitorTryEnter(");
		private readonly string MONITOR_EXIT_IL      = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "MonitorExit(");

		private readonly MethodElement                _methodElement;
		private readonly string                       _afterburnerOptionsNamespace;
		private readonly bool                         _threadsMap;
		private readonly OperationsList               _newOperations = new OperationsList();
		private readonly Stack<LockNestingInfo>       _lockNestingInfoStack = new Stack<LockNestingInfo>(10);
		/// <summary>
		/// Current and maximum depth of try-bracketed locks. For example, two nested locks followed
		/// later by a single one reach a maximum of 2, so ProcessMethodEnd declares ...State0 and
		/// ...State1.
		/// </summary>
		private          int                          _stateLocalVarNestingLevelNumber;
		private          int                          _stateLocalVarNestingMaxLevelNumber;
		/// <summary>
		/// Counts only the try-bracketed enters that had no Duplication group and therefore needed
		/// a generated temp-lock local.
		/// </summary>
		private          int                          _tempLockLocalVarNestingLevelNumber;
		private          int                          _tempLockLocalVarNestingMaxLevelNumber;
		private          bool                         _ignoreTryFinallyBlocks;


		public MonitorProcessor(MethodElement methodElement, bool ignoreTryFinallyBlocks, string afterburnerOptionsNamespace, bool threadsMap) {
			_methodElement = methodElement;
			_ignoreTryFinallyBlocks = ignoreTryFinallyBlocks;
			_afterburnerOptionsNamespace = afterburnerOptionsNamespace;
			_threadsMap = threadsMap;
		}

		public int ProcessMonitorEnter(FastMatch combinedMatch) {
			if (combinedMatch.Groups["FollowedByTry"].Success && !_ignoreTryFinallyBlocks) {
				bool usedTempLockLocalVarNestingLevel;
				int searchStartIndex = InsertOperationsForMonitorEnterFolowedByTryFinallyBlock(combinedMatch, out usedTempLockLocalVarNestingLevel);
				_lockNestingInfoStack.Push(new LockNestingInfo(true, usedTempLockLocalVarNestingLevel));
				_stateLocalVarNestingLevelNumber++;
				if (_stateLocalVarNestingLevelNumber > _stateLocalVarNestingMaxLevelNumber) {
					_stateLocalVarNestingMaxLevelNumber = _stateLocalVarNestingLevelNumber;
				}
				if (usedTempLockLocalVarNestingLevel) {
					_tempLockLocalVarNestingLevelNumber++;
					if (_tempLockLocalVarNestingLevelNumber > _tempLockLocalVarNestingMaxLevelNumber) {
						_tempLockLocalVarNestingMaxLevelNumber = _tempLockLocalVarNestingLevelNumber;
					}
				}
				return searchStartIndex;
			}

			// Plain Enter calls push nothing onto the nesting stack.
			return Utils.ProcessMethodCall(_methodElement, combinedMatch, combinedMatch.Groups["MonitorEnter"], MONITOR_ENTER_IL, METHOD_CALL_IL_LAST_INSTRUCTION_SIZE, _afterburnerOptionsNamespace, false, true, _newOperations, _threadsMap, 0, combinedMatch.Groups["LockTakenArg"].Success && !combinedMatch.Groups["Duplication"].Success ? 2 : 1);
		}

		public int ProcessMonitorTryEnter(FastMatch combinedMatch) {
			int searchStartIndex = Utils.ProcessMethodCall(_methodElement, combinedMatch, combinedMatch.Groups[0], MONITOR_TRY_ENTER_IL, METHOD_CALL_IL_LAST_INSTRUCTION_SIZE, _afterburnerOptionsNamespace, false, true, _newOperations, _threadsMap, 0);
			// TryEnter pushes an entry with both flags false, so an endfinally Exit pops it and
			// then falls through to plain call replacement.
			_lockNestingInfoStack.Push(new LockNestingInfo(false, false));
			return searchStartIndex;
		}

		public int ProcessMonitorExit(FastMatch combinedMatch) {
			if (combinedMatch.Groups["FollowedByEndfinally"].Success && !_ignoreTryFinallyBlocks) {
				// An Exit in a finally with no outstanding entry means enters and exits do not
				// pair up.
				if (_lockNestingInfoStack.Count == 0) {
					throw new MonitorMisuseException("Possible error in nesting of Monitor Enter/Exit calls (1).", _methodElement);
				}

				LockNestingInfo lockNestingInfo = _lockNestingInfoStack.Pop();
				if (lockNestingInfo.UsedStateLocalVarNestingLevel) {
					// The counter is decremented before the exit IL is built so that the exit
					// reuses the enter's local name. For example, the enter at depth 0 uses
					// ...State0 and then raises the depth to 1; the exit lowers it back to 0 and
					// again uses ...State0.
					_stateLocalVarNestingLevelNumber--;
					if (lockNestingInfo.UsedTempLockLocalVarNestingLevel) {
						_tempLockLocalVarNestingLevelNumber--;
					}
					return InsertOperationsForMonitorExitInTryFinallyBlock(combinedMatch);
				}
			}

			// Reached for Exits not followed by endfinally, for any Exit once try/finally handling
			// is ignored, and for Exits that pop a TryEnter entry.
			return Utils.ProcessMethodCall(_methodElement, combinedMatch, combinedMatch.Groups["MonitorExit"], MONITOR_EXIT_IL, METHOD_CALL_IL_LAST_INSTRUCTION_SIZE, _afterburnerOptionsNamespace, false, true, _newOperations);
		}

		public OperationsList ProcessMethodEnd() {
			// Both depth counters must have returned to zero by the end of the method; otherwise
			// some enter had no matching exit.
			if (_stateLocalVarNestingLevelNumber != 0) {
				throw new MonitorMisuseException("Possible error in nesting of Monitor Enter/Exit calls (2).", _methodElement);
			}
			if (_tempLockLocalVarNestingLevelNumber != 0) {
				throw new MonitorMisuseException("Possible error in matching monitor objects for Monitor Enter/Exit calls.", _methodElement);
			}
			// The locals are declared only once the whole method has been scanned, because the
			// needed count is the maximum depth reached.
			for (int i = 0; i < _stateLocalVarNestingMaxLevelNumber; i++) {
				_methodElement.LocalVariables.Add("class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.LockNestingLevelState " + LOCK_NESTING_LEVEL_STATE_PREFIX + i);
			}
			for (int i = 0; i < _tempLockLocalVarNestingMaxLevelNumber; i++) {
				_methodElement.LocalVariables.Add("object " + TEMP_LOCK_PREFIX + i);
			}
			return _newOperations;
		}

		/// <summary>
		/// Discards every queued operation and counter. From then on, all later calls take the
		/// plain replacement paths.
		/// </summary>
		public void RestartIgnoringTryFinallyBlocks() {
			_newOperations.Clear();
			_lockNestingInfoStack.Clear();
			_stateLocalVarNestingLevelNumber = 0;
			_stateLocalVarNestingMaxLevelNumber = 0;
			_tempLockLocalVarNestingLevelNumber = 0;
			_tempLockLocalVarNestingMaxLevelNumber = 0;
			_ignoreTryFinallyBlocks = true;
		}

		private int InsertOperationsForMonitorEnterFolowedByTryFinallyBlock(FastMatch combinedMatch, out bool usedTempLockLocalVarNestingLevel) {
			int insertionIndex;

			// Uses the depth from before ProcessMonitorEnter increments it.
			string nestingLevelStateLocalVarName = LOCK_NESTING_LEVEL_STATE_PREFIX + _stateLocalVarNestingLevelNumber;
			string newIL = Settings.Default.SyncPrimitiveEntriesBeforeLockEnterIL.Replace("_LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_", nestingLevelStateLocalVarName);
			newIL = newIL.Replace("_NAMESPACE_PLACEHOLDER_", _afterburnerOptionsNamespace);
			// When the lock object was duplicated in the IL, that duplication is deleted and its
			// captured temp-lock reference is substituted. The before-IL then goes directly after
			// the deleted span, and no temp-lock local is consumed.
			if (combinedMatch.Groups["Duplication"].Success) {
				_newOperations.Add(new DeleteOperation(combinedMatch.Groups["Duplication"].Index, combinedMatch.Groups["Duplication"].Length));
				newIL = newIL.Replace("_TEMP_LOCK_PLACEHOLDER_", combinedMatch.Groups["TempLockObjectRef"].Value);
				insertionIndex = combinedMatch.Groups["Duplication"].Index + combinedMatch.Groups["Duplication"].Length;
				usedTempLockLocalVarNestingLevel = false;
			} else {
				// Otherwise a generated local at the current temp-lock depth holds the lock
				// object, and the before-IL goes at the start of the match.
				string tempLockObjectRef = " " + TEMP_LOCK_PREFIX + _tempLockLocalVarNestingLevelNumber;
				newIL = newIL.Replace("_TEMP_LOCK_PLACEHOLDER_", tempLockObjectRef);
				insertionIndex = combinedMatch.Index;
				usedTempLockLocalVarNestingLevel = true;
			}
			// A context string is computed and escaped only when threads mapping is enabled;
			// otherwise the placeholder becomes empty.
			string context = _threadsMap ? Utils.ComputeContext(1, 0, _methodElement, combinedMatch.Index) : null;
			newIL = newIL.Replace("_CONTEXT_PLACEHOLDER_", context == null ? "" : Utils.escapeIlString(context));

			_newOperations.Add(new InsertOperation(insertionIndex, newIL, Settings.Default.SyncPrimitiveEntriesBeforeLockEnterILLastInstructionSize));

			// The after-enter IL goes right after the matched call. That end index is returned so
			// the caller resumes searching beyond it.
			insertionIndex = combinedMatch.Index + combinedMatch.Length;
			newIL = Settings.Default.SyncPrimitiveEntriesAfterLockEnterIL.Replace("_LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_", nestingLevelStateLocalVarName);
			newIL = newIL.Replace("_NAMESPACE_PLACEHOLDER_", _afterburnerOptionsNamespace);
			_newOperations.Add(new InsertOperation(insertionIndex, newIL, Settings.Default.SyncPrimitiveEntriesAfterLockEnterILLastInstructionSize));

			return insertionIndex;
		}

		private int InsertOperationsForMonitorExitInTryFinallyBlock(FastMatch combinedMatch) {
			string nestingLevelStateLocalVarName = LOCK_NESTING_LEVEL_STATE_PREFIX + _stateLocalVarNestingLevelNumber;
			// Before-exit IL goes at the start of the match, and after-exit IL goes at its end.
			string newIL = Settings.Default.SyncPrimitiveEntriesBeforeLockExitIL.Replace("_LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_", nestingLevelStateLocalVarName);
			newIL = newIL.Replace("_NAMESPACE_PLACEHOLDER_", _afterburnerOptionsNamespace);
			_newOperations.Add(new InsertOperation(combinedMatch.Index, newIL, Settings.Default.SyncPrimitiveEntriesBeforeLockExitILLastInstructionSize));

			int insertionIndex = combinedMatch.Index + combinedMatch.Length;
			newIL = Settings.Default.SyncPrimitiveEntriesAfterLockExitIL.Replace("_LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_", nestingLevelStateLocalVarName);
			newIL = newIL.Replace("_NAMESPACE_PLACEHOLDER_", _afterburnerOptionsNamespace);
			_newOperations.Add(new InsertOperation(insertionIndex, newIL, Settings.Default.SyncPrimitiveEntriesAfterLockExitILLastInstructionSize));

			return insertionIndex;
		}
	}
}
