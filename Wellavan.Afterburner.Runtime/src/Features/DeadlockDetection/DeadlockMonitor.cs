/*
 * Tracks which threads wait for or hold which synchronization primitives, and runs a background
 * thread that looks for wait-for cycles among them. Instrumented code brackets each wait with
 * ProcessBeforeWait and ProcessAfterWait, and each release with ProcessBeforeRelease and
 * ProcessAfterRelease. It passes the state objects produced by the first call of each pair into
 * the second call. EnqueueFunc schedules callbacks that the monitor thread runs once they are due;
 * each returned instruction places a thread in a one-shot or periodic check set, or removes it
 * from the periodic set. When a check finds a deadlock, the report is stored for that thread and
 * the thread is interrupted; the thread then collects the report through
 * GetAndResetDeadlockException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Wellavan.Afterburner.Runtime.Concurrent;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    class DeadlockMonitor
    {
        /// <summary>
        /// Milliseconds, used both as the sleep between check passes and as the delay added to each
        /// queued item's due time, so a queued callback runs roughly one to two intervals after it
        /// is enqueued.
        /// </summary>
        public const int DEADLOCK_CHECK_INTERVAL = 1000;

        /// <summary>
        /// Filled by EnqueueFunc from calling threads and drained in order only by ThreadMethod on
        /// the monitor thread.
        /// </summary>
        private readonly ConcurrentQueue<QueueItem> _queue = new ConcurrentQueue<QueueItem>();

        private readonly WaitForGraphTraverser _graphTraverser = new WaitForGraphTraverser();

        /// <summary>
        /// Maps each synchronization object to its cached state; a Thread key stands for joining
        /// that thread, and no entry is ever removed by this class.
        /// </summary>
        private readonly Dictionary<object, SyncPrimitiveState.ISyncPrimitiveState> _syncPrimitiveStates = new Dictionary<object, SyncPrimitiveState.ISyncPrimitiveState>();
        /// <summary>
        /// One ThreadState per Thread, created on first lookup by GetThreadState or
        /// CreateSyncPrimitiveState.
        /// </summary>
        private readonly Dictionary<Thread, ThreadState> _threadStates = new Dictionary<Thread, ThreadState>();
        /// <summary>
        /// Written by AddLockCookieState and read by GetLockCookieState.
        /// </summary>
        private readonly Dictionary<LockCookie, SyncPrimitiveState.LockCookieState> _readerWriterLockCookieStates = new Dictionary<LockCookie, SyncPrimitiveState.LockCookieState>();

        private readonly Thread _thread;

        /// <summary>
        /// Created during type initialization, and the constructor starts the monitor thread at
        /// that point.
        /// </summary>
        private static DeadlockMonitor _deadlockMonitorInstance = new DeadlockMonitor();

        /// <summary>
        /// Written by the monitor thread and read and removed by the deadlocked thread itself, so
        /// every access to it happens under a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<Thread, string> _threadDeadlockReports = new Dictionary<Thread, string>();

        /// <summary>
        /// Threads checked on every pass; replaced, not mutated, each pass so that threads no
        /// longer alive drop out.
        /// </summary>
        private HashSet<ThreadState> _periodicThreadsToCheck = new HashSet<ThreadState>();

        /// <summary>
        /// Private, so the static field holds the only instance; the thread is a background thread
        /// so it does not keep the process alive.
        /// </summary>
        private DeadlockMonitor()
        {
            _thread = new Thread(this.ThreadMethod);
            _thread.IsBackground = true;
            _thread.Name = "DeadlockMonitor";
            _thread.Start();
        }

        public static DeadlockMonitor Instance
        {
            get
            {
                return _deadlockMonitorInstance;
            }
        }

        /// <summary>
        /// A queued callback together with the thread it was queued for and the earliest time it
        /// may run.
        /// </summary>
        class QueueItem
        {
            public readonly Thread Thread;
            public readonly DateTimeOffset Time;
            public readonly QueuedFuncDelegate Func;

            public QueueItem(Thread thread, DateTimeOffset time, QueuedFuncDelegate func)
            {
                Thread = thread;
                Time = time;
                Func = func;
            }
        }

        /// <summary>
        /// The thread argument is used only to name the thread in the log if the callback throws.
        /// </summary>
        public void EnqueueFunc(Thread thread, QueuedFuncDelegate func)
        {
            _queue.Enqueue(new QueueItem(thread, DateTimeOffset.Now.AddMilliseconds(DEADLOCK_CHECK_INTERVAL), func));
        }

        private void ThreadMethod()
        {
            try
            {
                HashSet<ThreadState> onceThreadsToCheck = new HashSet<ThreadState>();

                for (; ; )
                {
                    // Sleep first, then run every callback that has become due.
                    Thread.Sleep(DEADLOCK_CHECK_INTERVAL);

                    QueueItem queueItem;

                    // Draining stops at the first item that is not yet due, so items behind it
                    // wait for a later pass even if they are already due.
                    while (_queue.TryPeek(out queueItem) && DateTimeOffset.Now.CompareTo(queueItem.Time) >= 0)
                    {
                        // Only the monitor thread dequeues, so a successful peek is expected to be
                        // followed by a successful dequeue; if it is not, the exception leaves the
                        // loop, and the outer catch logs it and ends the monitor thread.
                        if (!_queue.TryDequeue(out queueItem))
                        {
                            throw new Exception("ThreadMethod: TryPeek succeeded but TryDequeue failed");
                        }

                        var func = queueItem.Func;

                        try
                        {
                            ThreadState threadState;
                            // The callback names its thread through the out parameter; Done drops
                            // the thread from the periodic set, Once marks it for one check on
                            // this pass, Periodic keeps checking it on every pass, and None
                            // matches no case, so nothing changes.
                            switch (func(out threadState))
                            {
                                case DeadlockCheckInstruction.Done:
                                    _periodicThreadsToCheck.Remove(threadState);
                                    break;
                                case DeadlockCheckInstruction.Once:
                                    onceThreadsToCheck.Add(threadState);
                                    break;
                                case DeadlockCheckInstruction.Periodic:
                                    _periodicThreadsToCheck.Add(threadState);
                                    break;
                            }
                        }
                        catch (Exception internalException)
                        {
                            // A failing callback is logged and draining continues with the next
                            // item.
                            LogInternalException(internalException, "DeadlockMonitor.ThreadMethod for " + PrettyPrinter.ToPrettyString(queueItem.Thread));
                        }
                    }

                    foreach (var threadState in onceThreadsToCheck)
                    {
                        // A thread that is also in the periodic set is skipped here because the
                        // periodic loop below checks it on the same pass.
                        if (!_periodicThreadsToCheck.Contains(threadState))
                        {
                            CheckForDeadlock(threadState);
                        }
                    }
                    onceThreadsToCheck.Clear();

                    // Example: a periodic set {A, B} in which B's thread has ended becomes {A},
                    // with no Done instruction needed.
                    HashSet<ThreadState> aliveThreadsToCheck = new HashSet<ThreadState>();

                    foreach (var threadState in _periodicThreadsToCheck)
                    {
                        if (threadState.ThreadObject.IsAlive)
                        {
                            aliveThreadsToCheck.Add(threadState);
                        }
                    }

                    _periodicThreadsToCheck = aliveThreadsToCheck;

                    foreach (var threadState in _periodicThreadsToCheck)
                    {
                        CheckForDeadlock(threadState);
                    }
                }
            }
            catch (Exception internalException)
            {
                LogInternalException(internalException, "DeadlockMonitor.ThreadMethod");
            }
        }

        /// <summary>
        /// Asks the traverser for the deadlocked thread states reachable from this thread, where
        /// null means no deadlock. On a hit, it captures the waiting stack of each deadlocked state
        /// that has none, builds the report, stores it under this thread and interrupts only this
        /// thread. Failures are logged rather than thrown, so one bad check does not stop the
        /// monitor loop.
        /// </summary>
        private void CheckForDeadlock(ThreadState threadState)
        {
            try
            {
                var deadlockedThreadStates = _graphTraverser.GetDeadlockedThreadStates(threadState);
                if (deadlockedThreadStates != null)
                {
                    foreach (var deadlockedThreadState in deadlockedThreadStates)
                    {
                        if (deadlockedThreadState.WaitingStackTrace == null)
                        {
                            deadlockedThreadState.CaptureWaitingStackTrace();
                        }
                    }

                    var deadlockReport = _graphTraverser.GetDeadlockReport(threadState);

                    // Locked because the deadlocked thread may read and remove its entry at the
                    // same time.
                    lock (_threadDeadlockReports)
                    {
                        _threadDeadlockReports[threadState.ThreadObject] = deadlockReport;
                    }

                    // The report is stored before the interrupt so it is already present when the
                    // thread wakes with ThreadInterruptedException.
                    threadState.ThreadObject.Interrupt();
                }
            }
            catch (Exception internalException)
            {
                LogInternalException(internalException, "DeadlockMonitor.CheckForDeadlock");
            }
        }

        /// <summary>
        /// Resolves each object to its cached state, creating and caching one the first time the
        /// object is seen. Kinds that get no state (Mutex, Semaphore, EventWaitHandle) are skipped,
        /// so the list can be shorter than the array or empty. Example: a Monitor lock object and a
        /// Mutex give a one-element list.
        /// </summary>
        private void GetStates<syncPrimitiveType>(syncPrimitiveType[] syncPrimitiveObjects, Thread thread, out List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, out ThreadState threadState) where syncPrimitiveType : class
        {
            syncPrimitiveStates = new List<SyncPrimitiveState.ISyncPrimitiveState>(syncPrimitiveObjects.Length);

            foreach (syncPrimitiveType syncPrimitiveObject in syncPrimitiveObjects)
            {
                SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState;

                if (!_syncPrimitiveStates.TryGetValue(syncPrimitiveObject, out syncPrimitiveState))
                {
                    syncPrimitiveState = CreateSyncPrimitiveState<syncPrimitiveType>(syncPrimitiveObject);
                    if (syncPrimitiveState == null)
                    {
                        continue;
                    }

                    _syncPrimitiveStates[syncPrimitiveObject] = syncPrimitiveState;
                }

                syncPrimitiveStates.Add(syncPrimitiveState);
            }

            threadState = GetThreadState(thread);
        }

        /// <summary>
        /// Same lookup for one object, except that an untracked kind leaves syncPrimitiveState null
        /// instead of being skipped, and nothing is cached for it.
        /// </summary>
        private void GetStates<syncPrimitiveType>(syncPrimitiveType syncPrimitiveObject, Thread thread, out SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, out ThreadState threadState) where syncPrimitiveType : class
        {
            if (!_syncPrimitiveStates.TryGetValue(syncPrimitiveObject, out syncPrimitiveState))
            {
                syncPrimitiveState = CreateSyncPrimitiveState<syncPrimitiveType>(syncPrimitiveObject);
                if (syncPrimitiveState != null)
                {
                    _syncPrimitiveStates[syncPrimitiveObject] = syncPrimitiveState;
                }
            }

            threadState = GetThreadState(thread);
        }

        /// <summary>
        /// Chooses the state kind from the runtime type, tested in this order: Thread (join),
        /// ReaderWriterLock, ReaderWriterLockSlim, then the untracked wait handles; any other
        /// object falls through to the Monitor fallback. A null result means the object is not
        /// tracked.
        /// </summary>
        private SyncPrimitiveState.ISyncPrimitiveState CreateSyncPrimitiveState<syncPrimitiveType>(syncPrimitiveType syncPrimitiveObject) where syncPrimitiveType : class
        {
            var thread = syncPrimitiveObject as Thread;
            if (thread != null)
            {
                ThreadState threadState;

                if (!_threadStates.TryGetValue(thread, out threadState))
                {
                    // A joined thread shares the same ThreadState that GetThreadState would return
                    // for it.
                    _threadStates[thread] = threadState = new ThreadState(thread);
                }

                return new SyncPrimitiveState.ThreadJoinState(threadState);
            }

            var readerWriterLock = syncPrimitiveObject as ReaderWriterLock;
            if (readerWriterLock != null)
            {
                return new SyncPrimitiveState.ReadLockState(readerWriterLock);
            }

            // Matched by full type name instead of a cast.
            if (syncPrimitiveObject.GetType().FullName == "System.Threading.ReaderWriterLockSlim")
            {
                return new SyncPrimitiveState.ReadLockSlimState<syncPrimitiveType>(syncPrimitiveObject);
            }

            var mutex = syncPrimitiveObject as Mutex;
            if (mutex != null)
            {
                // Mutex, Semaphore and EventWaitHandle return null, which makes callers leave them
                // out of tracking.
                return null;
            }

            var semaphore = syncPrimitiveObject as Semaphore;
            if (semaphore != null)
            {
                return null;
            }

            var eventWaitHandle = syncPrimitiveObject as EventWaitHandle;
            if (eventWaitHandle != null)
            {
                return null;
            }

            // Any other reference object is treated as the target of Monitor-style locking.
            return new SyncPrimitiveState.MonitorObjectState(syncPrimitiveObject);
        }

        /// <summary>
        /// Called before a thread blocks. If no primitive is tracked, it returns early with
        /// threadState set but no wait recorded. Otherwise it runs the optional delegate first,
        /// then marks the thread as a waiter on each primitive, and records on the thread state
        /// what it waits for and whether it needs all of them or any one. The out values must be
        /// passed unchanged to ProcessAfterWait.
        /// </summary>
        public void ProcessBeforeWait<SyncPrimitiveType>(bool isWaitingForAll, SyncPrimitiveType[] syncPrimitiveObjects, Thread thread, BeforeWaitDelegate beforeWaitDelegate, string stackTrace, out List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, out ThreadState threadState) where SyncPrimitiveType : class
        {
            GetStates(syncPrimitiveObjects, thread, out syncPrimitiveStates, out threadState);

            if (syncPrimitiveStates.Count == 0)
            {
                return;
            }

            if (beforeWaitDelegate != null)
            {
                beforeWaitDelegate(syncPrimitiveStates, threadState, stackTrace);
            }

            foreach (var syncPrimitiveState in syncPrimitiveStates)
            {
                syncPrimitiveState.SetWaitingThread(threadState);
            }

            if (syncPrimitiveStates.Count > 0)
            {
                threadState.SetWaitingForSyncPrimitives(syncPrimitiveStates, isWaitingForAll, stackTrace);
            }
        }

        /// <summary>
        /// Called after the wait returns, with the values from ProcessBeforeWait. An empty list
        /// returns early, matching the early return there. Otherwise the waiting record is cleared.
        /// On a failed wait every primitive is marked timed out. On success, unless the delegate
        /// returns false, a wait-for-all marks every primitive acquired, and a wait-for-any marks
        /// only acquiredSyncPrimitiveIndex. Example: a wait-for-any on three primitives with index
        /// 1 marks state 1 acquired with count 1 and states 0 and 2 timed out. If the delegate
        /// returns false, nothing more is recorded.
        /// </summary>
        public void ProcessAfterWait(bool isWaitingForAll, bool successfullyAcquired, int acquiredSyncPrimitiveIndex, AfterWaitDelegate afterWaitDelegate, string stackTrace, List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState)
        {
            if (syncPrimitiveStates == null || threadState == null)
            {
                throw new Exception("ProcessAfterWait: uninitialized sync primitive and/or thread states");
            }

            if (syncPrimitiveStates.Count == 0)
            {
                return;
            }

            threadState.ClearWaitingForSyncPrimitives();

            if (successfullyAcquired)
            {
                bool successful = true;

                if (afterWaitDelegate != null)
                {
                    successful = afterWaitDelegate(syncPrimitiveStates, threadState, stackTrace);
                }

                if (successful)
                {
                    for (int index = 0; index < syncPrimitiveStates.Count; ++index)
                    {
                        if (isWaitingForAll)
                        {
                            syncPrimitiveStates[index].SetAcquiringThread(threadState, 1, stackTrace);
                        }
                        else
                        {
                            if (index == acquiredSyncPrimitiveIndex)
                            {
                                syncPrimitiveStates[index].SetAcquiringThread(threadState, 1, stackTrace);
                            }
                            else
                            {
                                syncPrimitiveStates[index].SetTimedoutThread(threadState);
                            }
                        }
                    }

                    return;
                }
            }
            else
            {
                foreach (var syncPrimitiveState in syncPrimitiveStates)
                {
                    syncPrimitiveState.SetTimedoutThread(threadState);
                }
            }
        }

        /// <summary>
        /// States are looked up only when the caller has not supplied both, so a caller can pass in
        /// states it already holds. The delegate may replace the state or return null. A null
        /// state, from the delegate or from an untracked kind, skips the release bookkeeping.
        /// releaseCount is passed by reference to SetReleasingThread, so any change it makes
        /// reaches the caller.
        /// </summary>
        public void ProcessBeforeRelease<syncPrimitiveType>(syncPrimitiveType syncPrimitiveObject, Thread thread, ref int releaseCount, BeforeReleaseDelegate beforeReleaseDelegate, string stackTrace, ref SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ref ThreadState threadState) where syncPrimitiveType : class
        {
            if (syncPrimitiveState == null || threadState == null)
            {
                GetStates(syncPrimitiveObject, thread, out syncPrimitiveState, out threadState);
            }

            if (beforeReleaseDelegate != null)
            {
                syncPrimitiveState = beforeReleaseDelegate(syncPrimitiveState, threadState);
            }

            if (syncPrimitiveState != null)
            {
                syncPrimitiveState.SetReleasingThread(threadState, ref releaseCount, stackTrace);
            }
        }

        /// <summary>
        /// Both states must be non-null; the delegate receives the reentrancy count the caller
        /// saved before releasing.
        /// </summary>
        public void ProcessAfterRelease(AfterReleaseDelegate afterReleaseDelegate, int savedReentrancyCount, SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
        {
            if (syncPrimitiveState == null || threadState == null)
            {
                throw new Exception("ProcessAfterRelease: uninitialized sync primitive and/or thread states");
            }

            if (afterReleaseDelegate != null)
            {
                afterReleaseDelegate(syncPrimitiveState, threadState, savedReentrancyCount);
            }
        }

        /// <summary>
        /// Keyed by the state's own primitive object, replacing any existing entry.
        /// </summary>
        public void AddSyncPrimitiveState(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState)
        {
            _syncPrimitiveStates[syncPrimitiveState.SyncPrimitiveObject] = syncPrimitiveState;
        }

        /// <summary>
        /// Creates the state on first lookup, so the result is never null.
        /// </summary>
        public ThreadState GetThreadState(Thread thread)
        {
            ThreadState threadState;

            if (!_threadStates.TryGetValue(thread, out threadState))
            {
                _threadStates[thread] = threadState = new ThreadState(thread);
            }

            return threadState;
        }

        public void AddLockCookieState(LockCookie lockCookie, SyncPrimitiveState.LockCookieType lockCookieType, int reentrancyCount)
        {
            _readerWriterLockCookieStates[lockCookie] = new SyncPrimitiveState.LockCookieState(lockCookieType, reentrancyCount);
        }

        /// <summary>
        /// Returns null for a cookie that was never registered through AddLockCookieState.
        /// </summary>
        public SyncPrimitiveState.LockCookieState GetLockCookieState(LockCookie lockCookie)
        {
            SyncPrimitiveState.LockCookieState lockCookieState;
            if (_readerWriterLockCookieStates.TryGetValue(lockCookie, out lockCookieState))
            {
                return lockCookieState;
            }

            return null;
        }

        /// <summary>
        /// Meant to run on the interrupted thread itself: it removes that thread's report and
        /// returns it wrapped in a DeadlockException, or returns null if there is none. Taking the
        /// lock can block, and a pending interrupt then raises ThreadInterruptedException, which is
        /// rethrown wrapped in UserException.
        /// </summary>
        public DeadlockException GetAndResetDeadlockException()
        {
            string description = null;

            try
            {
                lock (_threadDeadlockReports)
                {
                    if (_threadDeadlockReports.TryGetValue(Thread.CurrentThread, out description))
                    {
                        _threadDeadlockReports.Remove(Thread.CurrentThread);
                    }
                }
            }
            catch (ThreadInterruptedException e)
            {
                throw new UserException(e);
            }

            if (description == null)
            {
                return null;
            }

            return new DeadlockException(description);
        }

        public void LogInternalException(Exception ex, string source)
        {
            // Mono aborts the background monitor thread at process exit, wherever it is; that is no failure.
            if (ex is ThreadAbortException && Thread.CurrentThread == _thread)
                return;
            // Both state dictionaries are passed along so the log shows the tracked state at the
            // time of the failure.
            RunTimeLogger.LogException("Failure in " + source, ex, _syncPrimitiveStates, _threadStates);
            RunTimeLogger.ConsoleWriteLine("Afterburner runtime failure");
        }

        public delegate void BeforeWaitDelegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace);
        public delegate bool AfterWaitDelegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace);

        public delegate SyncPrimitiveState.ISyncPrimitiveState BeforeReleaseDelegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState);
        public delegate void AfterReleaseDelegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState, int savedReentrancyCount);

        /// <summary>
        /// None has no case in ThreadMethod, so returning it changes no check set.
        /// </summary>
        public enum DeadlockCheckInstruction { None, Done, Once, Periodic}

        public delegate DeadlockCheckInstruction QueuedFuncDelegate(out ThreadState threadState);
    }

    class DummyType
    {
        public DummyType()
        {
        }
    }
}
