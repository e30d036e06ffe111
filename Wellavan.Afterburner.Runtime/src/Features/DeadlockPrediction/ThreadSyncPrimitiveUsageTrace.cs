/*
 * Records, for one thread, the orders in which it acquired synchronization primitives, and
 * compares these orders with other threads to find pairs taken in conflicting order, which could
 * deadlock. Each acquisition adds a node of usage traces to a forest keyed by primitive object,
 * and each release removes the node for that object. Compare walks each keyed path of this thread
 * against every path of the other traces and appends a report per conflict. The object is
 * serializable; once deserialized, it can still compare and print but rejects further recording.
 */
using System;
using System.Globalization;
using System.Threading;
using Wellavan.Afterburner.Runtime.Forest;
using System.Text;
using System.Runtime.Serialization;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockPrediction
{
    [Serializable()]
    public class ThreadSyncPrimitiveUsageTrace
    {
        /// <summary>
        /// False in a live object; after deserialization the field is left at its default and
        /// OnDeserialized then sets it to true.
        /// </summary>
        [NonSerialized()]
        private bool _deserialized = false;

        public readonly int ThreadId;
        public readonly string ThreadName;

        /// <summary>
        /// Shared by every usage trace this object creates.
        /// </summary>
        private readonly StackTracesDictionary _syncPrimitiveStacksDictionary = new StackTracesDictionary();
        private readonly Forest<object, SyncPrimitiveUsageTrace> _allSyncPrimitiveSequences = new Forest<object, SyncPrimitiveUsageTrace>();

        public ThreadSyncPrimitiveUsageTrace(Thread thread)
        {
            ThreadId = thread.ManagedThreadId;
            ThreadName = thread.Name;
        }

        /// <summary>
        /// One node per call holds one usage trace per object, all with the same stack trace, so a
        /// wait on several objects is recorded as a single step.
        /// </summary>
        public void AcquiringSyncPrimitives(object[] syncPrimitiveObjects, string stackTrace)
        {
            if (_deserialized)
            {
                throw new Exception("ThreadSyncPrimitiveUsageTrace.AcquiringSyncPrimitive cannot be called on a deserialized object");
            }

            var syncPrimitives = new SyncPrimitiveUsageTrace[syncPrimitiveObjects.Length];

            for (int index = 0; index < syncPrimitiveObjects.Length; ++index)
            {
                syncPrimitives[index] = new SyncPrimitiveUsageTrace(syncPrimitiveObjects[index], stackTrace, _syncPrimitiveStacksDictionary);
            }

            _allSyncPrimitiveSequences.AddNodeToBuildPath(syncPrimitives);
        }

        public void ReleasingSyncPrimitive(object syncPrimitiveObject)
        {
            if (_deserialized)
            {
                throw new Exception("ThreadSyncPrimitiveUsageTrace.ReleasingSyncPrimitive cannot be called on a deserialized object");
            }

            _allSyncPrimitiveSequences.RemoveNodeFromBuildPath(syncPrimitiveObject);
        }

        /// <summary>
        /// For each keyed path of this thread and each path of the traces from startIndex on, the
        /// other path is walked in order. Each element is looked up in this thread's path, and the
        /// positions found must strictly increase. A position at or before the last match,
        /// including the same object seen twice, is a conflict and is appended to message. Objects
        /// missing from this thread's path are ignored. Example: this thread holds A then B, and
        /// the other holds B then A; B matches position 1, then A matches position 0, which is not
        /// past 1, so the method reports my B before my A and returns true.
        /// </summary>
        public bool Compare(ThreadSyncPrimitiveUsageTrace[] threadSyncPrimitiveUsageTraces, int startIndex, StringBuilder message)
        {
            bool deadlockPossible = false;

            KeyedPath<object, SyncPrimitiveUsageTrace> syncPrimitiveSequence = _allSyncPrimitiveSequences.GetFirstKeyedPath();

            while (syncPrimitiveSequence != null)
            {
                for (int threadSyncPrimitiveUsageTracesIndex = startIndex; threadSyncPrimitiveUsageTracesIndex < threadSyncPrimitiveUsageTraces.Length; ++threadSyncPrimitiveUsageTracesIndex)
                {
                    ThreadSyncPrimitiveUsageTrace otherThreadSyncPrimitiveUsageTrace = threadSyncPrimitiveUsageTraces[threadSyncPrimitiveUsageTracesIndex];

                    Path<object, SyncPrimitiveUsageTrace> otherSyncPrimitiveSequence = otherThreadSyncPrimitiveUsageTrace._allSyncPrimitiveSequences.GetFirstPath();

                    while (otherSyncPrimitiveSequence != null)
                    {
                        SyncPrimitiveUsageTrace mySyncPrimitive1 = null;
                        SyncPrimitiveUsageTrace otherSyncPrimitive1 = null;

                        // Position in this thread's path of the last matched element; -1 means
                        // nothing has matched yet.
                        int lastIndex = -1;

                        for (int otherSyncPrimitiveSequenceIndex = 0; otherSyncPrimitiveSequenceIndex < otherSyncPrimitiveSequence.Count; ++otherSyncPrimitiveSequenceIndex)
                        {
                            Node<object, SyncPrimitiveUsageTrace> otherSyncPrimitiveSequenceElement = otherSyncPrimitiveSequence[otherSyncPrimitiveSequenceIndex];

                            int myKeyedPathSyncPrimitiveIndex = syncPrimitiveSequence.IndexOf(otherSyncPrimitiveSequenceElement.Data.SyncPrimitiveObject);

                            if (myKeyedPathSyncPrimitiveIndex != -1)
                            {
                                if (myKeyedPathSyncPrimitiveIndex > lastIndex)
                                {
                                    lastIndex = myKeyedPathSyncPrimitiveIndex;
                                    mySyncPrimitive1 = syncPrimitiveSequence[lastIndex].Data;
                                    otherSyncPrimitive1 = otherSyncPrimitiveSequenceElement.Data;
                                }
                                else
                                {
                                    deadlockPossible = true;
                                    ReportConflictingSyncPrimitiveAcquisitionOrder(otherThreadSyncPrimitiveUsageTrace, syncPrimitiveSequence, mySyncPrimitive1, syncPrimitiveSequence[myKeyedPathSyncPrimitiveIndex].Data, otherSyncPrimitiveSequence, otherSyncPrimitive1, otherSyncPrimitiveSequenceElement.Data, message);
                                }
                            }
                        }

                        otherSyncPrimitiveSequence = otherThreadSyncPrimitiveUsageTrace._allSyncPrimitiveSequences.GetNextPath();
                    }
                }

                syncPrimitiveSequence = _allSyncPrimitiveSequences.GetNextKeyedPath();
            }

            return deadlockPossible;
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            _deserialized = true;
        }

        public override string ToString()
        {
            return "ThreadSyncPrimitiveUsageTrace={ThreadId=" + ThreadId.ToString() + ";ThreadName=" + ThreadName + ";_allSyncPrimitiveSequences=" + _allSyncPrimitiveSequences?.ToString() + "}";
        }

        public string ToPrettyString()
        {
            // The name is added in parentheses only when non-empty, for example "Thread
            // 5(Worker)".
            if (!String.IsNullOrEmpty(ThreadName))
            {
                return "Thread " + ThreadId.ToString() + "(" + ThreadName + ")";
            }
            else
            {
                return "Thread " + ThreadId.ToString();
            }
        }

        /// <summary>
        /// Writes a header naming both threads and the two primitives from this thread's path, then
        /// the full order and acquisition stacks for each thread.
        /// </summary>
        private void ReportConflictingSyncPrimitiveAcquisitionOrder(ThreadSyncPrimitiveUsageTrace otherThreadSyncPrimitiveUsageTrace,
                                                                    Path<object, SyncPrimitiveUsageTrace> mySyncPrimitiveSequence, SyncPrimitiveUsageTrace mySyncPrimitive1, SyncPrimitiveUsageTrace mySyncPrimitive2,
                                                                    Path<object, SyncPrimitiveUsageTrace> otherSyncPrimitiveSequence, SyncPrimitiveUsageTrace otherSyncPrimitive1, SyncPrimitiveUsageTrace otherSyncPrimitive2,
                                                                    StringBuilder message)
        {
            message.Append(String.Format(CultureInfo.InvariantCulture, "{0} and {1} acquired synchronization primitives\r\n\t{2} and\r\n\t{3}\r\nin a conflicting order.\r\n\r\n\r\n", ToPrettyString(), otherThreadSyncPrimitiveUsageTrace.ToPrettyString(), mySyncPrimitive1.ToPrettyString(), mySyncPrimitive2.ToPrettyString()));

            ReportSyncPrimitiveOrder(this, mySyncPrimitiveSequence, mySyncPrimitive1, mySyncPrimitive2, message);
            ReportSyncPrimitiveOrder(otherThreadSyncPrimitiveUsageTrace, otherSyncPrimitiveSequence, otherSyncPrimitive1, otherSyncPrimitive2, message);
        }

        /// <summary>
        /// Lists the path with arrows between elements, then every stack recorded for each of the
        /// two primitives, with Afterburner frames removed by Utils.StripAfterburnerFrames.
        /// </summary>
        private static void ReportSyncPrimitiveOrder(ThreadSyncPrimitiveUsageTrace threadSyncPrimitiveUsageTrace,
                                                     Path<object, SyncPrimitiveUsageTrace> syncPrimitiveSequence, SyncPrimitiveUsageTrace syncPrimitive1, SyncPrimitiveUsageTrace syncPrimitive2,
                                                     StringBuilder message)
        {
            message.Append(String.Format(CultureInfo.InvariantCulture, "{0} acquired synchronization primitives in the following order:\r\n", threadSyncPrimitiveUsageTrace.ToPrettyString()));

            // The flag puts the arrow only between elements, giving "\tA ->\r\n\tB" for a
            // two-element path.
            bool first = true;
            for (int pathElementIndex = 0; pathElementIndex < syncPrimitiveSequence.Count; ++pathElementIndex)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    message.Append(" ->\r\n");
                }

                message.Append("\t");
                message.Append(syncPrimitiveSequence[pathElementIndex].Data.ToPrettyString());
            }

            message.Append("\r\n\r\n");

            message.Append(String.Format(CultureInfo.InvariantCulture, "Stack(s) at acquiring synchronization primitive {0}:\r\n", syncPrimitive1.ToPrettyString()));

            foreach (string stackTrace in syncPrimitive1)
            {
                message.Append(Utils.StripAfterburnerFrames(stackTrace));
                message.Append("\r\n");
            }

            message.Append(String.Format(CultureInfo.InvariantCulture, "Stack(s) at acquiring synchronization primitive {0}:\r\n", syncPrimitive2.ToPrettyString()));

            foreach (string stackTrace in syncPrimitive2)
            {
                message.Append(Utils.StripAfterburnerFrames(stackTrace));
                message.Append("\r\n");
            }

            message.Append("\r\n");
        }
    }
}
