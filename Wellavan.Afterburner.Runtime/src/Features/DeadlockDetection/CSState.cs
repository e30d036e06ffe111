/*
 * Tracks who holds one lock object: its owner thread, the stack trace at acquisition, how many
 * extra times the owner re-entered, and how many threads wait on it. SetOwnerThread and
 * ClearOwnerThread are called in pairs, one for each acquire and release. IncrementWaitingThreads
 * and DecrementWaitingThreads bracket a wait. ClearOwnerThread reports when the state has become
 * fully idle.
 */
using System;
using System.Globalization;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    public class CSState
    {
        internal readonly Object CSObject;
        private int _waitingThreadsCount;
        /// <summary>
        /// Counts acquisitions by the current owner beyond the first, so zero means a single hold.
        /// </summary>
        private int _reentrancyCount;

        internal CSState(Object csObject)
        {
            CSObject = csObject;
        }

        internal ThreadState OwnerThread { get; private set; }
        internal string AcquisitionStackTrace { get; private set; }

        internal void SetOwnerThread(ThreadState ownerThreadState, string acquisitionStackTrace)
        {
            // The same thread acquiring again is re-entry: only the count rises, and the first
            // acquisition's stack trace is kept.
            if (OwnerThread != ownerThreadState)
            {
                // Should not see new ownership if current ownership is not released
                if (OwnerThread != null)
                    throw new Exception(string.Format(CultureInfo.InvariantCulture,
                        "New owner {0} is being set for {1} but the old owner {2} has not been cleared",
                        PrettyPrinter.ToPrettyString(ownerThreadState.ThreadObject),
                        PrettyPrinter.ToPrettyString(CSObject),
                        PrettyPrinter.ToPrettyString(OwnerThread.ThreadObject)));

                OwnerThread = ownerThreadState;
                AcquisitionStackTrace = acquisitionStackTrace;
            }
            else
                _reentrancyCount++;
        }

        /// <summary>
        /// Returns true only when no thread owns the lock and none waits on it. For example, after
        /// one thread calls SetOwnerThread twice with no waiters, the first clear lowers the count
        /// to zero and returns false, and the second clears the owner and returns true.
        /// </summary>
        internal bool ClearOwnerThread()
        {
            if (OwnerThread == null) return (_waitingThreadsCount == 0);

            if (_reentrancyCount > 0)
            {
                _reentrancyCount--;
            }
            else
            {
                OwnerThread = null;
                AcquisitionStackTrace = null;
                if (_waitingThreadsCount == 0) return true;
            }
            return false;
        }

        internal void IncrementWaitingThreads()
        {
            _waitingThreadsCount++;
        }

        internal void DecrementWaitingThreads()
        {
            _waitingThreadsCount--;
        }

        public override string ToString()
        {
            return "CSState={" +
                   string.Format(CultureInfo.InvariantCulture,
                       "CSObject={0};OwnerThread={1};ReentrancyCount={2};WaitingThreadsCount={3};AcquisitionStackTrace={4}",
                       PrettyPrinter.ToPrettyString(CSObject),
                       OwnerThread != null ? PrettyPrinter.ToPrettyString(OwnerThread.ThreadObject) : "null",
                       _reentrancyCount,
                       _waitingThreadsCount,
                       AcquisitionStackTrace != null ? "\r\n" + AcquisitionStackTrace : "null")
                       + "}";
        }
    }
}
