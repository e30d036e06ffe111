/*
 * Collects per-class figures for the threads map: how often a class was entered, the total time
 * spent inside it, and which operations were seen on which synchronization primitives.
 */
using System;
using System.Collections.Generic;
using Wellavan.Afterburner.Runtime.Forest;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    /// <summary>
    ///     A helper object of ThreadsMap feature
    /// </summary>
    internal class ClassInfo : ISerializableForestNodeData<string>
    {
        public readonly string Name;
        public readonly Dictionary<SPInfo, HashSet<SPOperation>> SyncPrimitives = new Dictionary<SPInfo, HashSet<SPOperation>>();
        private DateTime _lastVisitTimeStamp;

        public ClassInfo(string name)
        {
            Name = name;
            TimeSpent = new TimeSpan(0);
        }

        public int LastVisitDepth { get; set; }

        public int VisitsCount { get; private set; }

        public TimeSpan TimeSpent { get; private set; }

        /// <summary>
        /// Each call stamps the time anew, so with nested entries ExitClass measures from the
        /// latest EnterClass.
        /// </summary>
        public void EnterClass()
        {
            ++VisitsCount;
            _lastVisitTimeStamp = DateTime.Now;
        }

        public void ExitClass()
        {
            // The elapsed time since the last EnterClass is added, so an ExitClass without a
            // preceding EnterClass measures from the default DateTime.
            TimeSpent += DateTime.Now - _lastVisitTimeStamp;
        }

        public void MonitorExit(SPInfo spInfo, SPOperation spOperation)
        {
            HashSet<SPOperation> spOperations;
            // Keys are SPInfo instances compared by reference, and the set ignores a repeated
            // operation.
            if (!SyncPrimitives.TryGetValue(spInfo, out spOperations))
                SyncPrimitives[spInfo] = spOperations = new HashSet<SPOperation>();
            spOperations.Add(spOperation);
        }

        public override string ToString()
        {
            return "ClassInfo={" +
                   "Name=" + Name +
                   ";VisitsCount=" + VisitsCount +
                   ";TimeSpent=" + TimeSpent +
                   "}";
        }
    }
}
