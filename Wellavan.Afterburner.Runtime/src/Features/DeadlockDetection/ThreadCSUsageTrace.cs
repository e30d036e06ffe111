/*
 * Records, for one thread, every order in which it nested lock objects, and compares these orders
 * between threads to find pairs of locks taken in opposite order. Entries form a forest keyed by
 * CSUsageTrace.KeyFunc, where each root-to-node path is one nesting sequence. _currentCSSequence
 * mirrors the locks held right now, and _currentCSNode points at the matching forest node.
 * EnteringCS and ExitingCS must be called in matched, reversed pairs on the live object. Once the
 * trace has been serialized and read back, only Compare and the printing methods work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Wellavan.Afterburner.Runtime.Forest;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    [Serializable]
    public class ThreadCSUsageTrace
    {
        public readonly int ThreadId;
        public readonly string ThreadName;
        /// <summary>
        /// Set by OnDeserialized; the non-serialized fields are absent then, so the recording calls
        /// refuse to run.
        /// </summary>
        private bool _deserialized;

        /// <summary>
        /// Forest node of the innermost held lock that is not a re-entry.
        /// </summary>
        [NonSerialized]
        private Node<object, CSUsageTrace> _currentCSNode;

        /// <summary>
        /// Stack of held entries, including re-entries that are not in the forest.
        /// </summary>
        [NonSerialized]
        private readonly KeyedPath<object, CSUsageTrace> _currentCSSequence;
        /// <summary>
        /// Shared parent for nodes pushed on re-entry, which lets ExitingCS tell them apart from
        /// forest nodes.
        /// </summary>
        [NonSerialized]
        private readonly Node<object, CSUsageTrace> _surrogateParent = new Node<object, CSUsageTrace>(null, null, new CSUsageTrace(null, null, null));

        private readonly Forest<object, CSUsageTrace> _allCSSequences = new Forest<object, CSUsageTrace>(CSUsageTrace.KeyFunc);
        /// <summary>
        /// Passed to every CSUsageTrace this thread creates.
        /// </summary>
        private readonly StackTracesDictionary _allCSStacks = new StackTracesDictionary();
        
        public ThreadCSUsageTrace(Thread thread)
        {
            ThreadId = thread.ManagedThreadId;
            ThreadName = thread.Name;
            _currentCSSequence = new KeyedPath<object, CSUsageTrace>(_allCSSequences.KeyFunc);
        }

        /// <summary>
        /// Example: holding A then B, entering C adds C under B in the forest and pushes it.
        /// Entering A again finds A on the current stack, merges the new stack into A's record and
        /// pushes a detached node, so the forest gains no A→B→A path.
        /// </summary>
        public void EnteringCS(object csObject, string stackTrace)
        {
            if (_deserialized)
                throw new Exception("ThreadCSUsageTrace.EnteringCS cannot be called on a deserialized object");
            
            var csUsageTrace = new CSUsageTrace(csObject, stackTrace, _allCSStacks);
            // Lookup searches only the locks held now, so a match means re-entry.
            Node<object, CSUsageTrace> nodeMatchingUsageTrace = _currentCSSequence.Lookup(csUsageTrace);
            Node<object, CSUsageTrace> newNode;
            if (nodeMatchingUsageTrace == null)
            {
                bool added;
                // InsertChild may return an existing child with the same key; the new stack is
                // merged into it then, as a new node already holds it.
                newNode = _allCSSequences.InsertChild(_currentCSNode, csUsageTrace, out added);
                if (!added)
                    newNode.Data.Merge(csUsageTrace);
                _currentCSNode = newNode;
            }
            else
            {
                nodeMatchingUsageTrace.Data.Merge(csUsageTrace);
                newNode = new Node<object, CSUsageTrace>(_allCSSequences.KeyFunc, _surrogateParent, csUsageTrace);
            }
            _currentCSSequence.Push(newNode);
        }

        public void ExitingCS(object csObject)
        {
            if (_deserialized)
                throw new Exception("ThreadCSUsageTrace.ExitingCS cannot be called on a deserialized object");
            
            Node<object, CSUsageTrace> removedNode = _currentCSSequence.Pop();
            // Only forest nodes move _currentCSNode up; re-entry nodes leave it where it is.
            if (removedNode.Parent != _surrogateParent)
                _currentCSNode = _currentCSNode.Parent;
            if (removedNode.Data.CSObject != csObject)
                throw new UserException(new ArgumentException("Passed critical section object is not the one that was entered last"));
        }

        /// <summary>
        /// For each keyed path of this forest, and each path of the traces from startIndex on,
        /// walks the other path in order and finds each element's position in this path. Positions
        /// should only rise; an element found at or before the highest position so far means the
        /// two threads took those two locks in opposite orders, and the pair is appended to
        /// message. Example: with this path [A, B] and the other [B, A], B matches at 1, then A at
        /// 0, so A and B are reported. Returns whether any such pair was found.
        /// </summary>
        public bool Compare(ThreadCSUsageTrace[] threadCSUsageTraces, int startIndex, StringBuilder message)
        {
            bool deadlockCandidateDetected = false;
            for (KeyedPath<object, CSUsageTrace> csUsageSequence1 = _allCSSequences.GetFirstKeyedPath(); csUsageSequence1 != null; csUsageSequence1 = _allCSSequences.GetNextKeyedPath())
                for (int threadCSUsageTraceIndex = startIndex; threadCSUsageTraceIndex < threadCSUsageTraces.Length; threadCSUsageTraceIndex++)
                {
                    ThreadCSUsageTrace otherThreadCSUsageTrace = threadCSUsageTraces[threadCSUsageTraceIndex];
                    for (Path<object, CSUsageTrace> csUsageSequence2 = otherThreadCSUsageTrace._allCSSequences.GetFirstPath(); csUsageSequence2 != null; csUsageSequence2 = otherThreadCSUsageTrace._allCSSequences.GetNextPath())
                    {
                        int lastMatchingCSUsageTrace1Index = -1;
                        CSUsageTrace matchingCSUsageTrace1 = null;
                        CSUsageTrace matchingCSUsageTrace2 = null;
                        for (int csUsageTrace2Index = 0; csUsageTrace2Index < csUsageSequence2.Count; csUsageTrace2Index++)
                        {
                            Node<object, CSUsageTrace> csUsageTrace2 = csUsageSequence2[csUsageTrace2Index];
                            // IndexOf returns -1 for locks this path never took, and those are
                            // ignored.
                            int csUsageTrace1Index = csUsageSequence1.IndexOf(csUsageTrace2.Data);
                            if (csUsageTrace1Index != -1)
                            {
                                if (csUsageTrace1Index > lastMatchingCSUsageTrace1Index)
                                {
                                    lastMatchingCSUsageTrace1Index = csUsageTrace1Index;
                                    matchingCSUsageTrace1 = csUsageSequence1[lastMatchingCSUsageTrace1Index].Data;
                                    matchingCSUsageTrace2 = csUsageTrace2.Data;
                                }
                                else
                                {
                                    deadlockCandidateDetected = true;

                                    ReportConflictingCSEnteringOrder(
                                        otherThreadCSUsageTrace,
                                        csUsageSequence1,
                                        matchingCSUsageTrace1, 
                                        csUsageSequence1[csUsageTrace1Index].Data,
                                        csUsageSequence2,
                                        matchingCSUsageTrace2,
                                        csUsageTrace2.Data,
                                        message);
                                }
                            }
                        }
                    }
                }

            return deadlockCandidateDetected;
        }

        /// <summary>
        /// Callback run by the formatter; constructors and field initializers do not run on
        /// deserialization, hence the flag.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            _deserialized = true;
        }

        public override string ToString()
        {
            return "ThreadCSUsageTrace={" +
                   "ThreadId=" + ThreadId + "ThreadName=" + ThreadName +
                   "_allCSSequences=" + _allCSSequences + "}";
        }

        public string ToPrettyString()
        {
            // Gives, for example, "Thread 7(Worker)", or "Thread 7" when the name is null or
            // empty.
            return !string.IsNullOrEmpty(ThreadName) ? "Thread " + ThreadId + "(" + ThreadName + ")" : "Thread " + ThreadId;
        }

        /// <summary>
        /// Writes a heading naming both threads and the two locks, then each thread's full path and
        /// stacks through ReportCSOrder.
        /// </summary>
        private void ReportConflictingCSEnteringOrder(
            ThreadCSUsageTrace otherThreadCSUSageTrace,
            Path<object, CSUsageTrace> myCSSequence, CSUsageTrace myCS1, CSUsageTrace myCS2,
            Path<object, CSUsageTrace> otherCSSequence, CSUsageTrace otherCS1, CSUsageTrace otherCS2,
            StringBuilder message)
        {
            message.Append(string.Format(CultureInfo.InvariantCulture,
                "{0} and {1} entered critical sections controlled by\r\n\t{2} and\r\n\t{3}\r\nin a conflicting order.\r\n\r\n\r\n",
                ToPrettyString(), otherThreadCSUSageTrace.ToPrettyString(), myCS1.ToPrettyString(), myCS2.ToPrettyString()));

            ReportCSOrder(this, myCSSequence, myCS1, myCS2, message);
            ReportCSOrder(otherThreadCSUSageTrace, otherCSSequence, otherCS1, otherCS2, message);
        }

        /// <summary>
        /// Prints the path as locks joined by " -&gt;" on separate lines, then every stack recorded
        /// for cs1 and for cs2; each CSUsageTrace enumerates its stacks as strings.
        /// </summary>
        private static void ReportCSOrder(
            ThreadCSUsageTrace threadCSUSageTrace, 
            Path<object, CSUsageTrace> csSequence, 
            CSUsageTrace cs1, CSUsageTrace cs2, 
            StringBuilder message)
        {
            message.Append(string.Format(CultureInfo.InvariantCulture,  
                "{0} entered the critical sections in the following order:\r\n", threadCSUSageTrace.ToPrettyString()));
            bool firstCS = true;
            for (int csIndex = 0; csIndex < csSequence.Count; csIndex++)
            {
                if (firstCS) 
                    firstCS = false;
                else
                    message.Append(" ->\r\n");
                message.Append("\t");
                message.Append(csSequence[csIndex].Data.ToPrettyString());
            }
            message.Append("\r\n\r\n");
            message.Append(string.Format(CultureInfo.InvariantCulture,  
                "Stack(s) at entering into critical section controlled by {0}:\r\n", cs1.ToPrettyString()));
            foreach (string stackTrace in cs1)
            {
                message.Append(stackTrace);
                message.Append("\r\n");
            }
            message.Append(string.Format(CultureInfo.InvariantCulture,  
                "Stack(s) at entering into critical section controlled by {0}:\r\n", cs2.ToPrettyString()));
            foreach (string stackTrace in cs2)
            {
                message.Append(stackTrace);
                message.Append("\r\n");
            }
            message.Append("\r\n");
        }
    }
}
