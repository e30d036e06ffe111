/*
 * Instruments one method's IL text for thread tracking. It queues an IL insertion at the method
 * start, then scans forward with one regex that matches either a Monitor.Exit call or the method
 * end. Each Monitor.Exit call it finds is redirected to the runtime ThreadsMap.MonitorExit, and
 * the scan stops at the first method-end match, where the exit IL insertion is queued. Edits are
 * only collected into operations, not applied here, and any failure surfaces as a
 * ReassemblerException tied to the method and a position.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Lib.Elements;
using Wellavan.Afterburner.Lib.Operations;

namespace Wellavan.Afterburner.Lib.Features
{
    class ThreadsMapFeature : FeatureBase
    {
        /// <summary>
        /// The named groups tell the loop which alternative matched, and whichever pattern occurs
        /// first in the text after the search position wins.
        /// </summary>
        private static readonly Regex _combinedRegex = new Regex(
            "(?<MonitorExitCallGroup>" + Properties.Settings.Default.MonitorExitCallRegex + ")|" +
            "(?<MethodEndGroup>" + Properties.Settings.Default.MethodEndRegex + ")",
            RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        public override bool Process(MethodElement methodElement, List<OperationBase> operations)
        {
            // Serves as both the search cursor and the position reported in errors; it starts at
            // the method element and advances past each handled Monitor.Exit match.
            var pos = methodElement.ElementStartPos;
            try
            {
                operations.Add(methodElement.CreateILInsertionAtMethodStart(
                    Properties.Settings.Default.ThreadsMapMethodEnterIL,
                    Properties.Settings.Default.ThreadsMapMethodEnterILMaxStack,
                    Properties.Settings.Default.ThreadsMapMethodEnterILLastInstructionSize));

                while (true)
                {
                    var m = _combinedRegex.Match(methodElement.Reassembler.InputIL, pos);
                    if (!m.Success)
                        throw new ReassemblerException("Unable to find the method end", methodElement, pos);

                    if (m.Groups["MonitorExitCallGroup"].Success)
                    {
                        // Looks for the Monitor type text only inside the matched span, so an
                        // occurrence elsewhere in the IL cannot be picked.
                        var monitorTypePos = methodElement.Reassembler.InputIL.IndexOf(
                            Properties.Settings.Default.MonitorTypeText, m.Index, m.Length);
                        if (monitorTypePos == -1)
                            throw new ReassemblerException("Cannot find Monitor call", methodElement, m.Index);

                        // Replaces the type text plus the six characters of "::Exit"; for a
                        // 20-character type text, 26 characters are swapped for the runtime call.
                        operations.Add(new ReplaceOperation(monitorTypePos,
                            Properties.Settings.Default.MonitorTypeText.Length + "::Exit".Length,
                            "[Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.ThreadsMap.ThreadsMap::MonitorExit"));
                        // Moving past the match keeps the next search from finding the same call
                        // again.
                        pos = m.Index + m.Length;
                    }
                    else
                        break;
                }

                // Here pos is where the final search began, not the index of the method-end match
                // itself.
                operations.Add(methodElement.CreateILInsertionAtMethodEnd(
                    Properties.Settings.Default.ThreadsMapMethodExitIL,
                    Properties.Settings.Default.ThreadsMapMethodExitILMaxStack,
                    Properties.Settings.Default.ThreadsMapMethodExitILLastInstructionSize, pos));

                return true;
            }
            catch (ReassemblerException)
            {
                // This exception already carries the method and position, so it is rethrown
                // unchanged rather than wrapped again.
                throw;
            }
            catch (Exception ex)
            {
                throw new ReassemblerException(ex, methodElement, pos);
            }
        }
    }
}
