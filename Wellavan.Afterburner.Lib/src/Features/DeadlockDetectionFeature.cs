/*
 * Rewrites the IL of each method so Monitor lock calls go through deadlock-detection runtime code,
 * and emits an options type before the first class. Process(MethodElement) scans the method text
 * in order with one combined pattern for Enter, TryEnter and Exit calls and the method end,
 * queuing operations and tracking lock nesting on a stack. An Enter followed by a try block, and
 * its Exit before endfinally, are wrapped with IL that keeps state in numbered locals; other calls
 * are replaced. On misuse the method is rescanned in replace-only mode. Queued operations reach
 * the caller only once the method end is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Lib.Elements;
using Wellavan.Afterburner.Lib.Operations;

namespace Wellavan.Afterburner.Lib.Features
{
    internal class DeadlockDetectionFeature : FeatureBase
    {
        /// <summary>
        /// Name prefix for locals holding per-nesting-level state; the level number is appended,
        /// giving names such as _Wellavan_Afterburner_CSNestingLevelState0.
        /// </summary>
        private const string CS_NESTING_LEVEL_STATE_PREFIX = "_Wellavan_Afterburner_CSNestingLevelState";

        /// <summary>
        /// Name prefix for object locals that hold the lock object when the matched IL has no
        /// duplication to reuse.
        /// </summary>
        private const string TEMP_LOCK_PREFIX = "_Wellavan_Afterburner_TempLock";

        /// <summary>
        /// Built once for all instances. Because of the alternation, each Match returns the
        /// earliest of the four kinds after the start position. The code also reads inner groups
        /// such as MonitorEnter, FollowedByTry, Timeout, MonitorExit, FollowedByEndfinally,
        /// Duplication and TempLockObjectRef, which must come from the pattern settings.
        /// </summary>
        private static readonly Regex _combinedRegex = new Regex(
                string.Concat(
                    "(?<MonitorEnterCallGroup>", Properties.Settings.Default.MonitorEnterCallRegex,
                    ")|(?<MonitorTryEnterCallGroup>", Properties.Settings.Default.MonitorTryEnterCallRegex,
                    ")|(?<MonitorExitCallGroup>", Properties.Settings.Default.MonitorExitCallRegex,
                    ")|(?<MethodEndGroup>", Properties.Settings.Default.MethodEndRegex,
                    ")"
                    ),
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        private readonly string _deadlockDetectorOptionsNamespace;
        private readonly bool _deadlockDetection;
        private readonly bool _deadlockPrediction;
        private readonly bool _deadlockDetectionOptimized;

        public DeadlockDetectionFeature(bool deadlockDetection, bool deadlockPrediction, bool deadlockDetectionOptimized)
        {
            _deadlockDetection = deadlockDetection;
            _deadlockPrediction = deadlockPrediction;
            _deadlockDetectionOptimized = deadlockDetectionOptimized;
            // A fresh identifier per feature instance, with dashes changed to underscores; the
            // same string goes into the options IL and into every call-site IL, so both name the
            // same namespace.
            _deadlockDetectorOptionsNamespace = "GUID" + Guid.NewGuid().ToString().Replace('-', '_');
        }

        /// <summary>
        /// Each loop pass matches from startPos and moves it past the handled call. The two
        /// counters give the next free local index of each kind, and their maxima decide how many
        /// locals are declared. Example: two nested Enter/try blocks without duplication take state
        /// and temp locals 0 then 1. The inner Exit pops and decrements back to 1 before building
        /// its IL, so it reuses state local 1, and both maxima end at 2.
        /// </summary>
        public override bool Process(MethodElement methodElement, List<OperationBase> operations)
        {
            // Set after the first misuse; from then on every call takes the plain replace path and
            // no counters move, so the rescan raises no further misuse errors.
            bool report = false;
            // Collected here and copied to the caller's list only at the method end, so a restart
            // can discard them.
            List<OperationBase> newOperations = new List<OperationBase>(10);
            Stack<CriticalSectionNestingInfo> criticalSectionNestingStack = new Stack<CriticalSectionNestingInfo>(10);
            int stateLocalVarNestingLevelNumber = 0;
            int stateLocalVarNestingLevelNumberMax = 0;
            int tempLockLocalVarNestingLevelNumber = 0;
            int tempLockLocalVarNestingLevelNumberMax = 0;
            int startPos = methodElement.ElementStartPos;

            try
            {
                for (;;)
                {
                    try
                    {
                        Match combinedMatch = _combinedRegex.Match(methodElement.Reassembler.InputIL, startPos);

                        // Neither a Monitor call nor a method end follows startPos.
                        if (!combinedMatch.Success)
                        {
                            throw new ReassemblerException("Unable to find the method end", methodElement, startPos);
                        }

                        if (combinedMatch.Groups["MonitorEnterCallGroup"].Success)
                        {
                            // The wrapped form is used only for full, non-optimized detection and
                            // outside report mode.
                            if (combinedMatch.Groups["FollowedByTry"].Success && !report && _deadlockDetection && !_deadlockDetectionOptimized)
                            {
                                bool usedTempLockLocalVarNestingLevel;

                                startPos = InsertOperationsForMonitorEnterFolowedByTryFinallyBlock(combinedMatch, stateLocalVarNestingLevelNumber, tempLockLocalVarNestingLevelNumber, newOperations, out usedTempLockLocalVarNestingLevel);
                                // The entry records which locals this level took, so the matching
                                // Exit can release them.
                                criticalSectionNestingStack.Push(new CriticalSectionNestingInfo(true, usedTempLockLocalVarNestingLevel));
                                stateLocalVarNestingLevelNumber++;

                                if (stateLocalVarNestingLevelNumber > stateLocalVarNestingLevelNumberMax)
                                {
                                    stateLocalVarNestingLevelNumberMax = stateLocalVarNestingLevelNumber;
                                }

                                if (usedTempLockLocalVarNestingLevel)
                                {
                                    tempLockLocalVarNestingLevelNumber++;

                                    if (tempLockLocalVarNestingLevelNumber > tempLockLocalVarNestingLevelNumberMax)
                                    {
                                        tempLockLocalVarNestingLevelNumberMax = tempLockLocalVarNestingLevelNumber;
                                    }
                                }
                            }
                            else
                            {
                                // Fallback: only the Enter call itself is replaced, and no state
                                // local is involved.
                                string il = Properties.Settings.Default.DeadlockDetectorEnterIL.Replace("_NAMESPACE_PLACEHOLDER_", _deadlockDetectorOptionsNamespace);

                                newOperations.Add(new ReplaceOperation(combinedMatch.Groups["MonitorEnter"].Index,
                                                                       combinedMatch.Groups["MonitorEnter"].Length,
                                                                       il,
                                                                       Properties.Settings.Default.DeadlockDetectorEnterILLastInstructionSize,
                                                                       false));
                                startPos = combinedMatch.Index + combinedMatch.Length;
                            }
                        }
                        else if (combinedMatch.Groups["MonitorTryEnterCallGroup"].Success)
                        {
                            string il = Properties.Settings.Default.DeadlockDetectorTryEnterIL.Replace("_NAMESPACE_PLACEHOLDER_", _deadlockDetectorOptionsNamespace);

                            // A matched timeout argument is copied in trimmed; otherwise the
                            // placeholder is removed.
                            il = combinedMatch.Groups["Timeout"].Success
                                     ? il.Replace("_TIMEOUT_ARG_PLACEHOLDER_", combinedMatch.Groups["Timeout"].Value.Trim())
                                     : il.Replace("_TIMEOUT_ARG_PLACEHOLDER_", "");
                            newOperations.Add(new ReplaceOperation(combinedMatch.Index,
                                                                   combinedMatch.Length,
                                                                   il,
                                                                   Properties.Settings.Default.DeadlockDetectorTryEnterILLastInstructionSize,
                                                                   false));
                            startPos = combinedMatch.Index + combinedMatch.Length;
                            // A TryEnter takes a stack entry with no locals, so an Exit before
                            // endfinally that pops it is handled by plain replacement.
                            criticalSectionNestingStack.Push(new CriticalSectionNestingInfo(false, false));
                        }
                        else if (combinedMatch.Groups["MonitorExitCallGroup"].Success)
                        {
                            if (combinedMatch.Groups["FollowedByEndfinally"].Success && !report && _deadlockDetection && !_deadlockDetectionOptimized)
                            {
                                // An Exit with no open level means the Enter and Exit calls do not
                                // pair up; the handler below restarts the scan.
                                if (criticalSectionNestingStack.Count == 0)
                                {
                                    throw new MonitorMisuseException("Possible error in nesting of Monitor Enter/Exit calls (1).", methodElement);
                                }

                                CriticalSectionNestingInfo nestingInfo = criticalSectionNestingStack.Pop();

                                if (nestingInfo.UsedStateLocalVarNestingLevel)
                                {
                                    // Decremented before the IL is built, so the Exit uses the
                                    // same local index its Enter used.
                                    stateLocalVarNestingLevelNumber--;

                                    if (nestingInfo.UsedTempLockLocalVarNestingLevel)
                                    {
                                        tempLockLocalVarNestingLevelNumber--;
                                    }

                                    startPos = InsertOperationsForMonitorExitInTryFinallyBlock(combinedMatch, stateLocalVarNestingLevelNumber, newOperations);
                                }
                                else
                                {
                                    startPos = InsertOperationsForMonitorExitWithoutTryFinallyBlock(combinedMatch, newOperations);
                                }
                            }
                            else
                            {
                                startPos = InsertOperationsForMonitorExitWithoutTryFinallyBlock(combinedMatch, newOperations);
                            }
                        }
                        else // group MethodEndGroup
                        {
                            // A wrapped level still open at the method end means an Enter without
                            // a matching Exit.
                            if (stateLocalVarNestingLevelNumber != 0)
                            {
                                throw new MonitorMisuseException("Possible error in nesting of Monitor Enter/Exit calls (2).", methodElement);
                            }

                            // A temp lock local still held at the end means the lock levels did
                            // not close in step.
                            if (tempLockLocalVarNestingLevelNumber != 0)
                            {
                                throw new MonitorMisuseException("Possible error in matching lock objects for Monitor Enter/Exit calls.", methodElement);
                            }

                            // end processing of the method
                            break;
                        }
                    }
                    catch (MonitorMisuseException ex)
                    {
                        // The misuse is reported to the user, all scan state is reset, and the
                        // method is scanned again from its start with report set.
                        methodElement.Reassembler.UserOutput.WriteLine(ex.Message);
                        report = true;
                        newOperations.Clear();
                        criticalSectionNestingStack.Clear();
                        stateLocalVarNestingLevelNumber = 0;
                        stateLocalVarNestingLevelNumberMax = 0;
                        tempLockLocalVarNestingLevelNumber = 0;
                        tempLockLocalVarNestingLevelNumberMax = 0;
                        startPos = methodElement.ElementStartPos;
                    }
                }

                // Set even when no Monitor call was found in the method.
                methodElement.MaxStackIncrement = Properties.Settings.Default.DeadlockDetectorILMaxStack;

                // One local per nesting depth reached, not per lock, since closed levels free
                // their index for reuse.
                for (int n = 0; n < stateLocalVarNestingLevelNumberMax; n++)
                {
                    methodElement.LocalVariables.Add(string.Concat("valuetype [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.CSNestingLevelState ", CS_NESTING_LEVEL_STATE_PREFIX, n));
                }

                for (int n = 0; n < tempLockLocalVarNestingLevelNumberMax; n++)
                {
                    methodElement.LocalVariables.Add(string.Concat("object ", TEMP_LOCK_PREFIX, n));
                }

                operations.AddRange(newOperations);

                return true;
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, methodElement, startPos);
            }
        }

        /// <summary>
        /// Inserts the options IL at the new-classes position, with each flag written as 1 or 0 and
        /// the same namespace the call-site IL uses.
        /// </summary>
        public override bool Process(NewClassesElement newClassesElement, List<OperationBase> operations)
        {
            string il = Properties.Settings.Default.DeadlockDetectorOptionsIL.Replace("_DEADLOCK_DETECTION_ENABLED_PLACEHOLDER_", _deadlockDetection ? "1" : "0");

            il = il.Replace("_DEADLOCK_PREDICTION_ENABLED_PLACEHOLDER_", _deadlockPrediction ? "1" : "0");
            il = il.Replace("_DEADLOCK_DETECTION_OPTIMIZED_PLACEHOLDER_", _deadlockDetectionOptimized ? "1" : "0");
            il = il.Replace("_NAMESPACE_PLACEHOLDER_", _deadlockDetectorOptionsNamespace);

            operations.Add(new InsertOperation(newClassesElement.ElementStartPos, il));

            return true;
        }

        /// <summary>
        /// With a Duplication group, that span is deleted and its lock reference is used directly,
        /// so the before-IL goes where the duplication ended and no temp local is taken. Otherwise
        /// the before-IL, naming temp local N, goes at the match start.
        /// </summary>
        private int InsertOperationsForMonitorEnterFolowedByTryFinallyBlock(
            Match combinedMatch,
            int stateLocalVarNestingLevelNumber,
            int tempLockLocalVarNestingLevelNumber,
            ICollection<OperationBase> operations,
            out bool usedTempLockLocalVarNestingLevel)
        {
            int insertPos;
            string nestingLevelStateLocalVarName = CS_NESTING_LEVEL_STATE_PREFIX + stateLocalVarNestingLevelNumber;
            string ilMonitorEnterCSEnterBefore = Properties.Settings.Default.DeadlockDetectorBeforeCSEnterIL.Replace("_CS_NESTING_LEVEL_STATE_PLACEHOLDER_", nestingLevelStateLocalVarName);

            ilMonitorEnterCSEnterBefore = ilMonitorEnterCSEnterBefore.Replace("_NAMESPACE_PLACEHOLDER_", _deadlockDetectorOptionsNamespace);

            if (combinedMatch.Groups["Duplication"].Success)
            {
                operations.Add(new DeleteOperation(combinedMatch.Groups["Duplication"].Index,
                                                   combinedMatch.Groups["Duplication"].Length));

                ilMonitorEnterCSEnterBefore = ilMonitorEnterCSEnterBefore.Replace("_TEMP_LOCK_PLACEHOLDER_",
                                                                                  combinedMatch.Groups["TempLockObjectRef"].Value);
                insertPos = combinedMatch.Groups["Duplication"].Index + combinedMatch.Groups["Duplication"].Length;
                usedTempLockLocalVarNestingLevel = false;
            }
            else
            {
                string tempLockLocalVarName = " " + TEMP_LOCK_PREFIX + tempLockLocalVarNestingLevelNumber;

                ilMonitorEnterCSEnterBefore = ilMonitorEnterCSEnterBefore.Replace("_TEMP_LOCK_PLACEHOLDER_",
                                                                                  tempLockLocalVarName);
                insertPos = combinedMatch.Index;
                usedTempLockLocalVarNestingLevel = true;
            }

            operations.Add(new InsertOperation(insertPos,
                                               ilMonitorEnterCSEnterBefore,
                                               Properties.Settings.Default.DeadlockDetectorBeforeCSEnterILLastInstructionSize,
                                               false));

            // The after-IL always follows the whole matched text, and this position is returned as
            // the next scan start.
            insertPos = combinedMatch.Index + combinedMatch.Length;

            string ilMonitorEnterCSEnterAfter = Properties.Settings.Default.DeadlockDetectorAfterCSEnterIL.Replace("_CS_NESTING_LEVEL_STATE_PLACEHOLDER_",
                                                                                                                   nestingLevelStateLocalVarName);

            operations.Add(new InsertOperation(insertPos,
                                               ilMonitorEnterCSEnterAfter,
                                               Properties.Settings.Default.DeadlockDetectorAfterCSEnterILLastInstructionSize,
                                               false));

            return insertPos;
        }

        /// <summary>
        /// Wraps an Exit before endfinally with before-IL and after-IL that use the same state
        /// local as the matching Enter, and returns the match end.
        /// </summary>
        private int InsertOperationsForMonitorExitInTryFinallyBlock(
            Match combinedMatch,
            int stateLocalVarNestingLevelNumber,
            ICollection<OperationBase> operations)
        {
            string nestingLevelStateLocalVarName = CS_NESTING_LEVEL_STATE_PREFIX + stateLocalVarNestingLevelNumber;
            string ilMonitorExitCSExitBefore = Properties.Settings.Default.DeadlockDetectorBeforeCSExitIL.Replace("_CS_NESTING_LEVEL_STATE_PLACEHOLDER_", nestingLevelStateLocalVarName);

            ilMonitorExitCSExitBefore = ilMonitorExitCSExitBefore.Replace("_NAMESPACE_PLACEHOLDER_", _deadlockDetectorOptionsNamespace);
            operations.Add(new InsertOperation(combinedMatch.Index,
                                               ilMonitorExitCSExitBefore,
                                               Properties.Settings.Default.DeadlockDetectorBeforeCSExitILLastInstructionSize,
                                               false));

            int insertPos = combinedMatch.Index + combinedMatch.Length;
            string ilMonitorExitCSExitAfter = Properties.Settings.Default.DeadlockDetectorAfterCSExitIL.Replace("_CS_NESTING_LEVEL_STATE_PLACEHOLDER_", nestingLevelStateLocalVarName);

            operations.Add(new InsertOperation(insertPos,
                                               ilMonitorExitCSExitAfter,
                                               Properties.Settings.Default.DeadlockDetectorAfterCSExitILLastInstructionSize,
                                               false));

            return insertPos;
        }

        /// <summary>
        /// Replaces only the Exit call itself with the detector exit IL, and returns the match end
        /// so scanning continues after it.
        /// </summary>
        private int InsertOperationsForMonitorExitWithoutTryFinallyBlock(
            Match combinedMatch,
            ICollection<OperationBase> newOperations)
        {
            string ilMonitorExit = Properties.Settings.Default.DeadlockDetectorExitIL.Replace("_NAMESPACE_PLACEHOLDER_", _deadlockDetectorOptionsNamespace);

            newOperations.Add(new ReplaceOperation(combinedMatch.Groups["MonitorExit"].Index,
                                                   combinedMatch.Groups["MonitorExit"].Length,
                                                   ilMonitorExit,
                                                   Properties.Settings.Default.DeadlockDetectorExitILLastInstructionSize,
                                                   false));

            return combinedMatch.Index + combinedMatch.Length;
        }

        /// <summary>
        /// One stack entry per Enter or TryEnter, recording whether it took a state local and a
        /// temp lock local.
        /// </summary>
        private struct CriticalSectionNestingInfo
        {
            public readonly bool UsedStateLocalVarNestingLevel;
            public readonly bool UsedTempLockLocalVarNestingLevel;

            public CriticalSectionNestingInfo(
                bool usedStateLocalVarNestingLevel,
                bool usedTempLockLocalVarNestingLevel)
            {
                UsedStateLocalVarNestingLevel = usedStateLocalVarNestingLevel;
                UsedTempLockLocalVarNestingLevel = usedTempLockLocalVarNestingLevel;
            }
        }

        /// <summary>
        /// Thrown and caught only inside Process; the message is prefixed with the class and method
        /// names.
        /// </summary>
        private class MonitorMisuseException : Exception
        {
            public MonitorMisuseException(string message, MethodElement methodElement)
                : base(string.Concat("Method ", methodElement.ClassElement.ClassName, ".", methodElement.MethodName, ": ", message))
            {
            }
        }
    }
}
