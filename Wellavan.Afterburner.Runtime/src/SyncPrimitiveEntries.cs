/*
 * Wraps System.Threading calls made by the instrumented application on monitors, wait handles,
 * mutexes, semaphores, events, reader-writer locks and thread joins, so the real operation runs
 * here while up to three optional features observe it. Most acquiring entries funnel into
 * AcquireSyncPrimitives and most releasing entries into ReleaseSyncPrimitive. These helpers
 * capture a stack trace, queue before and after steps on DeadlockMonitor.Instance through
 * EnqueueFunc, run the real call through a delegate, and update DeadlockPredictionTracer. Entries
 * touch ThreadsMapTracer themselves. In the entries with try blocks, a UserException goes to
 * Rethrow, while any other exception is logged and a neutral default is returned.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Wellavan.Afterburner.Runtime.Features.DeadlockDetection;
using Wellavan.Afterburner.Runtime.Features.DeadlockPrediction;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;
using ThreadState = Wellavan.Afterburner.Runtime.Features.DeadlockDetection.ThreadState;
using SyncPrimitiveState = Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState;

// NOTE: do not call the methods from this class directly.
// They are intended to be called only from the instrumented app.

// NOTE: if an exception is being re-thrown, it must be of type UserException.

// WARNING: it is very important that the operation executed (Monitor.Enter, Monitor.Wait, Thread.Join, etc) is done exactly here with its
//          actual arguments in order to get maximum use of the CPU caches. Every change to the arguments order, calling additional functions 
//          within the called static functions, additional variable handling, thread context switching or any other operation may dramatically 
//          reduce the cache efficiency, which has a very bad effect on the overal performance.

// NOTE: operations which take milliseconds timeout as a parameter (Thread.Join, Monitor.Wait, etc) may receive -1 which means infinite timeout
//       or int greater than 0 which represents milliseconds.

namespace Wellavan.Afterburner.Runtime
{
    /// <summary>
    /// Provides entry points for instrumented application's synchronization primitives.
    /// </summary>
	public static class SyncPrimitiveEntries
	{
		/// <summary>
		/// Passed as a reentrancy or release count meaning every nesting level at once. MonitorWait
		/// and UpgradeToWriterLock hand it by ref to SetReleasingThread and keep the count written
		/// back. DowngradeFromWriterLock and ReleaseLock pass it as releaseCount, which
		/// ReleaseSyncPrimitive uses to seed savedReentrancyCount for ProcessBeforeRelease.
		/// </summary>
		public const int RELEASE_ALL = -1;

        #region Before / After synchronization primitives entries

        /// <summary>
        /// This method is called <b>before</b> an instrumented application enters a critical section
        /// (which is essentialy a monitor).
        /// </summary>
        /// <param name="obj">a reference to object on which the critical section is entered</param>
        /// <param name="afterburnerEntryContext">a context in which this method is called</param>
        /// <param name="afterburnerOptions">Afterburner options</param>
        /// <returns>if deadlock detection is enabled, a reference to the <b>LockNestingLevelState</b> object that describes
        ///          the current state, otherwise <b>null</b></returns>
        public static LockNestingLevelState BeforeLockEnter(object obj, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            // Brackets the whole hook. A UserException, such as the one from the null check below,
            // goes to Rethrow. Any other failure is logged and the method falls through to return
            // null, which makes AfterLockEnter and BeforeLockExit skip deadlock detection for this
            // lock.
            try
            {
                // The argument check runs before any feature sees obj. Wrapping the
                // ArgumentNullException in UserException routes it to Rethrow for the application
                // rather than to the internal-exception log.
                if (obj == null)
                {
                    throw new UserException(new ArgumentNullException("obj"));
                }

                // One stack trace serves both deadlock detection and prediction, so it is captured
                // at most once per call and stays null when neither feature is on.
                string stackTrace = null;
                if (afterburnerOptions.DeadlockDetectionEnabled || afterburnerOptions.DeadlockPredictionEnabled)
                {
                    stackTrace = Utils.GetStackTrace(afterburnerOptions);
                }

                LockNestingLevelState lockNestingLevelState = null;
                if (afterburnerOptions.DeadlockDetectionEnabled)
                {
                    // The state object is created here on the locking thread and filled in later
                    // by the queued delegate. The same instance is returned to the instrumented
                    // code and passed back to AfterLockEnter, BeforeLockExit and AfterLockExit,
                    // which read SyncPrimitiveState, ThreadState and StackTrace from it.
                    lockNestingLevelState = new LockNestingLevelState(stackTrace);
                    // The current thread is captured outside the delegate and passed both to
                    // EnqueueFunc and to ProcessBeforeWait inside it. The wait is therefore
                    // recorded against the locking thread, whatever thread ends up running the
                    // delegate.
                    Thread thread = Thread.CurrentThread;
                    DeadlockMonitor.Instance.EnqueueFunc(
                        thread,
	                    delegate(out ThreadState ts)
		                {
                            ts = null;
                            List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates;
                            ThreadState threadState;
			                // The arguments describe a wait-for-all over a one-element array
			                // holding obj, with no before-wait delegate and the shared stack
			                // trace. The state lists come back through out parameters, and index 0
			                // below is the entry for obj because the array has a single element.
			                DeadlockMonitor.Instance.ProcessBeforeWait(
                                true, 
                                new object[] {obj},
                                thread, 
                                null,
                                stackTrace,
                                out syncPrimitiveStates,
                                out threadState);
                            // Storing the monitor's state objects in lockNestingLevelState is what
                            // lets the later hooks skip ProcessBeforeWait. They hand these same
                            // states to ProcessAfterWait and ProcessBeforeRelease.
                            lockNestingLevelState.SyncPrimitiveState = syncPrimitiveStates[0];
                            lockNestingLevelState.ThreadState = threadState;
                            ts = threadState;
                            // Once is handed back to the monitor as the check instruction, the
                            // same choice MonitorTryEnter makes through AcquireSyncPrimitives.
                            return DeadlockMonitor.DeadlockCheckInstruction.Once;
		                });
                }

                if (afterburnerOptions.DeadlockPredictionEnabled)
                {
                    // AcquireSyncPrimitives records a prediction acquisition only after a wait
                    // succeeds. Unlike that path, this hook records it before returning to its
                    // caller, with the same stack trace detection uses.
                    DeadlockPredictionTracer.AcquireSyncPrimitive(obj, stackTrace);
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    // AcquireRelease is the operation kind recorded here; BeforeLockExit records
                    // the same kind for the exit.
                    ThreadsMapTracer.TouchSharedObject(obj, Operation.AcquireRelease, afterburnerEntryContext);
                }

                // Null when deadlock detection is off; the After and Exit hooks treat null as
                // nothing to process.
                return lockNestingLevelState;
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.BeforeLockEnter");
            }

            return null;
        }

        /// <summary>
        /// This method is called <b>after</b> an instrumented application enters a critical section
        /// (which is essentialy a monitor).
        /// </summary>
        /// <param name="lockNestingLevelState">reference to the <b>LockNestingLevelState</b> object that descibes the current state</param>
        /// <param name="afterburnerOptions">Afterburner options</param>
        public static void AfterLockEnter(LockNestingLevelState lockNestingLevelState, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (afterburnerOptions.DeadlockDetectionEnabled)
                {
                    // A null state means BeforeLockEnter ran with detection off or failed
                    // internally, so there are no monitor states to close.
                    if (lockNestingLevelState == null)
                    {
                        return;
                    }

                    DeadlockMonitor.Instance.EnqueueFunc(
                        Thread.CurrentThread,
                        delegate(out ThreadState threadState)
                        {
                            // ProcessAfterWait takes a list, so a one-element list is rebuilt from
                            // the state stored by BeforeLockEnter's delegate. The thread state
                            // comes from the same place and is also reported back through the out
                            // parameter.
                            List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates = new List<SyncPrimitiveState.ISyncPrimitiveState>();
                            syncPrimitiveStates.Add(lockNestingLevelState.SyncPrimitiveState);
                            threadState = lockNestingLevelState.ThreadState;
                            // True, true and -1 describe a wait-for-all on one object that ended
                            // with the lock acquired and no single acquired index. This mirrors
                            // what AcquireSyncPrimitives passes after a successful
                            // Monitor.TryEnter.
                            DeadlockMonitor.Instance.ProcessAfterWait(
                                true, 
                                true, 
                                -1,
                                null,
                                lockNestingLevelState.StackTrace,
                                syncPrimitiveStates, 
                                threadState);
                            // Done is returned once the wait has been closed, matching the
                            // after-wait step in AcquireSyncPrimitives.
                            return DeadlockMonitor.DeadlockCheckInstruction.Done;
                        });

                    // MarkAcquired runs after the after-wait step is queued. AfterLockExit tests
                    // IsAcquired and returns early when it is set, so a wait closed here is not
                    // closed a second time there.
                    lockNestingLevelState.MarkAcquired();
                }
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.AfterLockEnter");
            }
        }

        /// <summary>
        /// This method is called <b>before</b> an instrumented application exits a critical section
        /// (which is essentialy a monitor).
        /// </summary>
        /// <param name="obj">reference to the previously locked object</param>
        /// <param name="lockNestingLevelState">reference to the <b>LockNestingLevelState</b> object that descibes the current state</param>
        /// <param name="afterburnerOptions">Afterburner options</param>
        /// <returns>the provided <paramref name="obj"/>, so this call wouldn't leave any dangling references on the stack</returns>
        public static object BeforeLockExit(object obj, LockNestingLevelState lockNestingLevelState, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // Prediction forgets the lock before this hook returns, whether or not detection
                // has a nesting state.
                if (afterburnerOptions.DeadlockPredictionEnabled)
                {
                    DeadlockPredictionTracer.ReleaseSyncPrimitive(obj);
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    // No entry context reaches this hook, so a new AfterburnerEntryContext built
                    // from null is passed to the threads map.
                    ThreadsMapTracer.TouchSharedObject(obj, Operation.AcquireRelease, new AfterburnerEntryContext(null));
                }

                if (afterburnerOptions.DeadlockDetectionEnabled)
                {
                    if (lockNestingLevelState == null)
                    {
                        // Without a nesting state there is nothing for ProcessBeforeRelease to
                        // work on; obj is returned on this path just as on the normal one.
                        return obj;
                    }

                    Thread thread = Thread.CurrentThread;
                    DeadlockMonitor.Instance.EnqueueFunc(
                        thread,
                        delegate(out ThreadState threadState)
                        {
                            threadState = null;
                            // Each exit releases one nesting level, so the count handed to
                            // ProcessBeforeRelease starts at 1. Unlike in ReleaseSyncPrimitive,
                            // the value written back into it is not kept afterwards.
                            int savedReentrancyCount = 1;
                            // The state and thread state are copied into locals because C# cannot
                            // pass properties by ref. ProcessBeforeRelease may replace them, and
                            // the results are written back into lockNestingLevelState just below.
                            SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState = 
                                lockNestingLevelState.SyncPrimitiveState;
                            ThreadState ts = lockNestingLevelState.ThreadState;

                            try
                            {
                                DeadlockMonitor.Instance.ProcessBeforeRelease<object>(
                                    obj,
                                    thread,
                                    ref savedReentrancyCount,
                                    null,
                                    lockNestingLevelState.StackTrace,
                                    ref syncPrimitiveState,
                                    ref ts);

                                lockNestingLevelState.SyncPrimitiveState = syncPrimitiveState;
                                lockNestingLevelState.ThreadState = ts;
                                threadState = ts;
                            }
                            catch (UserException)
                            {
                            }
                            // None, the same instruction ReleaseSyncPrimitive returns from its
                            // before-release step.
                            return DeadlockMonitor.DeadlockCheckInstruction.None;
                        });
                }
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.BeforeLockExit");
            }

            return obj;
        }

        /// <summary>
        /// This method is called <b>after</b> an instrumented application exits a critical section
        /// (which is essentialy a monitor).
        /// </summary>
        /// <param name="lockNestingLevelState">reference to the <b>LockNestingLevelState</b> object that descibes the current state</param>
        /// <param name="afterburnerOptions">Afterburner options</param>
        public static void AfterLockExit(LockNestingLevelState lockNestingLevelState, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (afterburnerOptions.DeadlockDetectionEnabled)
                {
                    // IsAcquired is set by AfterLockEnter through MarkAcquired. When it is set,
                    // the wait opened by BeforeLockEnter was already closed there, so this hook
                    // returns without queuing anything.
                    if (lockNestingLevelState == null ||
                        lockNestingLevelState.IsAcquired)
                    {
                        return;
                    }

                    DeadlockMonitor.Instance.EnqueueFunc(
                        Thread.CurrentThread,
                        delegate(out ThreadState threadState)
                        {
                            List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates = new List<SyncPrimitiveState.ISyncPrimitiveState>();
                            syncPrimitiveStates.Add(lockNestingLevelState.SyncPrimitiveState);
                            threadState = lockNestingLevelState.ThreadState;
                            // When the state was never marked acquired, the wait opened by
                            // BeforeLockEnter is still pending. It is closed here through
                            // ProcessAfterWait with the acquired flag false and index -1.
                            DeadlockMonitor.Instance.ProcessAfterWait(
                                true,
                                false,
                                -1,
                                null,
                                lockNestingLevelState.StackTrace,
                                syncPrimitiveStates,
                                threadState);
                            return DeadlockMonitor.DeadlockCheckInstruction.Done;
                        });
                }
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.AfterLockExit");
            }
        }

        /// <summary>
        /// This method is called to check for a deadlock and throw an exception if it is detected.
        /// </summary>
        /// <param name="lockNestingLevelState">reference to the <b>LockNestingLevelState</b> object that descibes the current state</param>
        public static void ThrowDeadlockException(LockNestingLevelState lockNestingLevelState)
        {
            Exception exception = null;

            try
            {
                // GetAndResetDeadlockException clears the pending exception as it reads it. A
                // detected deadlock is therefore thrown by one caller, and later checks see null
                // until another is detected.
                exception = DeadlockMonitor.Instance.GetAndResetDeadlockException();
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ThrowDeadlockException");
            }

            // The throw sits after the try block, so the deadlock exception reaches the
            // instrumented code directly instead of being caught and logged by the handlers above.
            // With nothing pending, the method simply returns.
            if (exception != null)
            {
                throw exception;
            }
        }

        #endregion Before / After synchronization primitives entries


        #region System.Threading.Monitor replacements

        public static void MonitorEnter(object obj, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // A blocking enter is a TryEnter with Timeout.Infinite; its bool result is dropped
                // because this overload returns nothing.
                MonitorTryEnter(obj, Timeout.Infinite, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorEnter(1)");
            }
        }

        public static void MonitorEnter(object obj, out bool lockTaken, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            // lockTaken starts false so that any exception leaving this method leaves it false. It
            // becomes true only after MonitorTryEnter returns without throwing.
            lockTaken = false;

            try
            {
                MonitorTryEnter(obj, Timeout.Infinite, afterburnerEntryContext, afterburnerOptions);
                lockTaken = true;
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorEnter(2)");
            }
        }

        public static bool MonitorTryEnter(object obj, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // A zero timeout makes Monitor.TryEnter a single attempt that does not block.
                return MonitorTryEnter(obj, 0, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorTryEnter(1)");
            }

            return false;
        }

        public static bool MonitorTryEnter(object obj, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // The int cast truncates TotalMilliseconds. For example, 1.5 seconds becomes 1500,
                // 0.9 ms becomes 0 (a non-blocking try), and a TimeSpan of -1 ms becomes -1, which
                // equals Timeout.Infinite.
                return MonitorTryEnter(obj, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorTryEnter(2)");
            }

            return false;
        }

        public static bool MonitorTryEnter(object obj, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (obj == null)
                {
                    throw new UserException(new ArgumentNullException("obj"));
                }

                // The threads map is touched before the attempt, so it records the access whether
                // or not the lock is obtained.
                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(obj, Operation.AcquireRelease, afterburnerEntryContext);
                }

                // Once is the monitor's check instruction. Thread affinity is true, so a
                // successful enter is recorded for prediction. Wait-for-all is true over the
                // one-element array. No before-wait or after-wait delegate is passed, because the
                // monitor state needs no adjustment.
                return AcquireSyncPrimitives<object, bool>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true, true, new object[] { obj },
                    millisecondsTimeout,
                    null,
                    delegate(object[] syncObjs, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // Monitor.TryEnter runs here with the caller's timeout. Its result becomes
                        // acquired, which AcquireSyncPrimitives uses to decide whether ownership
                        // and prediction are recorded; index stays -1 as there is only one object.
                        return acquired = Monitor.TryEnter(syncObjs[0], ms);
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorTryEnter(3)");
            }

            return false;
        }

        public static void MonitorExit(object obj, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (obj == null)
                {
                    throw new UserException(new ArgumentNullException("obj"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(obj, Operation.AcquireRelease, afterburnerEntryContext);
                }

                // A monitor release has thread affinity true, so prediction forgets obj and no
                // stack trace is captured for detection. The count of 1 releases one nesting
                // level, and DummyType is the return type because Monitor.Exit returns nothing.
                ReleaseSyncPrimitive<object, DummyType>(
                    afterburnerOptions, 
                    true, 
                    obj, 
                    1,
                    null,
                    delegate(object syncObj, int cnt)
                    {
                        // An exception from Monitor.Exit, such as exiting a monitor the thread
                        // does not own, is wrapped by ReleaseSyncPrimitive in a UserException and
                        // so reaches the application.
                        Monitor.Exit(syncObj);
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorExit");
            }
        }

        public static bool MonitorWait(object obj, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // The short overloads wait with exitContext false; the TimeSpan overloads truncate
                // to whole milliseconds, as in MonitorTryEnter.
                return MonitorWait(obj, Timeout.Infinite, false, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorWait(1)");
            }

            return false;
        }

        public static bool MonitorWait(object obj, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return MonitorWait(obj, (int)timeout.TotalMilliseconds, false, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorWait(2)");
            }

            return false;
        }

        public static bool MonitorWait(object obj, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return MonitorWait(obj, millisecondsTimeout, false, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorWait(3)");
            }

            return false;
        }

        public static bool MonitorWait(object obj, TimeSpan timeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return MonitorWait(obj, (int)timeout.TotalMilliseconds, exitContext, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorWait(4)");
            }

            return false;
        }

        public static bool MonitorWait(object obj, int millisecondsTimeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (obj == null)
                {
                    throw new UserException(new ArgumentNullException("obj"));
                }

                // Monitor.Wait gives up the monitor while waiting, so prediction forgets obj
                // before the wait. AcquireSyncPrimitives records it again after the wait returns.
                if (afterburnerOptions.DeadlockPredictionEnabled)
                {
                    DeadlockPredictionTracer.ReleaseSyncPrimitive(obj);
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(obj, Operation.Wait, afterburnerEntryContext);
                }

                // Written by the before-wait delegate and read by the after-wait delegate; -1 is
                // only its value until the before-wait delegate stores the released count.
                int savedReentrancyCount = -1;

                // Periodic is passed as the check instruction, and wait-for-all is true over the
                // one object. The generic type arguments are inferred from the object array and
                // from the bool returned by the acquisition delegate.
                return AcquireSyncPrimitives(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Periodic,
                    true, true, new object[] { obj },
                    millisecondsTimeout,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The state registered for a monitor object is read as a
                        // MonitorObjectState. The wait gives up every nesting level, so
                        // RELEASE_ALL is passed by ref, and the count SetReleasingThread leaves
                        // there is kept in savedReentrancyCount.
                        SyncPrimitiveState.MonitorObjectState monitorObjectState = (SyncPrimitiveState.MonitorObjectState)syncPrimitiveStates[0];
                        SyncPrimitiveState.MonitorObjectWaitState monitorObjectWaitState = monitorObjectState.WaitState;
                        int releasedReentrancyCount = RELEASE_ALL;
                        monitorObjectState.SetReleasingThread(threadState, ref releasedReentrancyCount, null);
                        // The wait state joins the list of states the thread waits on, next to the
                        // monitor state. MonitorPulse and MonitorPulseAll remove it from the
                        // waiting sets of the threads they dequeue.
                        syncPrimitiveStates.Add(monitorObjectWaitState);

                        savedReentrancyCount = releasedReentrancyCount;
                    },
                    delegate(object[] syncObjs, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // acquired is set true whatever Monitor.Wait returns. Monitor.Wait
                        // reacquires the monitor before returning, even when it times out with
                        // false; its bool is still passed through as the entry's return value.
                        bool result = Monitor.Wait(syncObjs[0], ms, exitContext);
                        acquired = true;
                        return result;
                   },
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // After the wait, the thread is recorded as acquiring the monitor with the
                        // saved count. If SetReleasingThread wrote back 3 for a thread that had
                        // entered obj three times, the thread is recorded as holding obj three
                        // times again.
                        syncPrimitiveStates[0].SetAcquiringThread(threadState, savedReentrancyCount, stackTrace);
                        return false;
                    });
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorWait(5)");
            }

            return false;
        }

        public static void MonitorPulse(object obj, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (obj == null)
                {
                    throw new UserException(new ArgumentNullException("obj"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(obj, Operation.Pulse, afterburnerEntryContext);
                }

                // A pulse is modeled as a release with thread affinity false. Prediction is not
                // told, and ReleaseSyncPrimitive captures a stack trace for detection, as it does
                // for every primitive without thread affinity.
                ReleaseSyncPrimitive<object, DummyType>(
                    afterburnerOptions, 
                    false, 
                    obj, 
                    1,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        // A null state is passed back unchanged. Otherwise the state is swapped
                        // for the monitor's wait state, so the release is recorded on the wait
                        // state rather than on the monitor itself.
                        if (syncPrimitiveState != null)
                        {
                            SyncPrimitiveState.MonitorObjectState monitorObjectState = (SyncPrimitiveState.MonitorObjectState)syncPrimitiveState;
                            SyncPrimitiveState.MonitorObjectWaitState monitorObjectWaitState = monitorObjectState.WaitState;
                            syncPrimitiveState = monitorObjectWaitState;
                            // Only the first waiting thread is dequeued, matching Monitor.Pulse
                            // waking a single waiter, and the wait state is removed from that
                            // thread's waiting set. When the dequeue returns null, nothing is
                            // removed.
                            ThreadState waitingThreadState = monitorObjectWaitState.DequeueFirstWaitingThread();
                            if (waitingThreadState != null)
                            {
                                waitingThreadState.RemoveSyncPrimitiveFromWaitingSet(monitorObjectWaitState);
                            }
                        }
                        return syncPrimitiveState;
                    },
                    delegate(object syncObj, int cnt)
                    {
                        // Monitor.Pulse runs after the before-release step. It throws if the
                        // thread does not own obj, and ReleaseSyncPrimitive wraps that exception
                        // for the application.
                        Monitor.Pulse(syncObj);
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorPulse");
            }
        }

        public static void MonitorPulseAll(object obj, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (obj == null)
                {
                    throw new UserException(new ArgumentNullException("obj"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(obj, Operation.PulseAll, afterburnerEntryContext);
                }

                ReleaseSyncPrimitive<object, DummyType>(
                    afterburnerOptions, 
                    false, 
                    obj, 
                    1,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        if (syncPrimitiveState != null)
                        {
                            SyncPrimitiveState.MonitorObjectState monitorObjectState = (SyncPrimitiveState.MonitorObjectState)syncPrimitiveState;
                            SyncPrimitiveState.MonitorObjectWaitState monitorObjectWaitState = monitorObjectState.WaitState;
                            syncPrimitiveState = monitorObjectWaitState;
                            // PulseAll dequeues every waiting thread at once and strips the wait
                            // state from each one's waiting set. A null collection is tolerated
                            // and leaves nothing to strip.
                            ICollection<ThreadState> waitingThreadStates = monitorObjectWaitState.DequeueAllWaitingThreads();
                            if (waitingThreadStates != null)
                            {
                                foreach (ThreadState waitingThreadState in waitingThreadStates)
                                {
                                    waitingThreadState.RemoveSyncPrimitiveFromWaitingSet(monitorObjectWaitState);
                                }
                            }
                        }
                        return syncPrimitiveState;
                    },
                    delegate(object syncObj, int cnt)
                    {
                        Monitor.PulseAll(syncObj);
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MonitorPulseAll");
            }
        }

        #endregion System.Threading.Monitor replacements


        #region System.Threading.WaitHandle replacements

        public static bool WaitHandleWaitOne(WaitHandle waitHandle, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // WaitOne overloads without exitContext pass false; the TimeSpan forms truncate to
                // whole milliseconds before the int overload does the work.
                return WaitHandleWaitOne(waitHandle, Timeout.Infinite, false, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitOne(1)");
            }

            return false;
        }

        public static bool WaitHandleWaitOne(WaitHandle waitHandle, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitOne(waitHandle, timeout, false, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitOne(2)");
            }

            return false;
        }

        public static bool WaitHandleWaitOne(WaitHandle waitHandle, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitOne(waitHandle, millisecondsTimeout, false, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitOne(3)");
            }

            return false;
        }

        public static bool WaitHandleWaitOne(WaitHandle waitHandle, TimeSpan timeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitOne(waitHandle, (int)timeout.TotalMilliseconds, exitContext, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitOne(4)");
            }

            return false;
        }

        public static bool WaitHandleWaitOne(WaitHandle waitHandle, int millisecondsTimeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (waitHandle == null)
                {
                    throw new UserException(new ArgumentNullException("waitHandle"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    // A Mutex is recorded with Operation.Mutex and any other wait handle with
                    // Operation.WaitHandle.
                    ThreadsMapTracer.TouchSharedObject(
                        waitHandle, waitHandle is Mutex ? Operation.Mutex : Operation.WaitHandle, afterburnerEntryContext);
                }

                // A Mutex gets the Once check instruction and thread affinity true. Events,
                // semaphores and other handles get Periodic and affinity false, which means
                // prediction records no acquisition for them.
                return AcquireSyncPrimitives(
                    afterburnerOptions,
                    waitHandle is Mutex ? DeadlockMonitor.DeadlockCheckInstruction.Once : DeadlockMonitor.DeadlockCheckInstruction.Periodic,
                    waitHandle is Mutex,
                    true,
                    new WaitHandle[] { waitHandle },
                    millisecondsTimeout,
                    null,
                    delegate(WaitHandle[] handles, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // WaitOne's bool becomes both the result and acquired, so a timed-out wait
                        // is closed without ownership.
                        return acquired = handles[0].WaitOne(ms, exitContext);
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitOne(5)");
            }

            return false;
        }

        public static bool WaitHandleWaitAll(WaitHandle[] waitHandles, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // Unlike the WaitOne shortcuts, these WaitAll shortcuts pass exitContext true to
                // the full overload.
                return WaitHandleWaitAll(waitHandles, Timeout.Infinite, true, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAll(1)");
            }

            return false;
        }

        public static bool WaitHandleWaitAll(WaitHandle[] waitHandles, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitAll(waitHandles, (int)timeout.TotalMilliseconds, true, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries..WaitHandleWaitAll(2)");
            }

            return false;
        }

        public static bool WaitHandleWaitAll(WaitHandle[] waitHandles, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitAll(waitHandles, millisecondsTimeout, true, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAll(3)");
            }

            return false;
        }

        public static bool WaitHandleWaitAll(WaitHandle[] waitHandles, TimeSpan timeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitAll(waitHandles, (int)timeout.TotalMilliseconds, exitContext, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAll(4)");
            }

            return false;
        }

        public static bool WaitHandleWaitAll(WaitHandle[] waitHandles, int millisecondsTimeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (waitHandles == null)
                {
                    throw new UserException(new ArgumentNullException("waitHandles"));
                }

                // Every element is checked before anything is recorded. For example, a null at
                // position 2 produces an ArgumentNullException named waitHandles[2], wrapped in
                // UserException for the application. An empty array passes these checks.
                for (int i = 0; i < waitHandles.Length; i++)
                {
                    if (waitHandles[i] == null)
                    {
                        throw new UserException(new ArgumentNullException("waitHandles[" + i.ToString() + "]"));
                    }
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    foreach (WaitHandle waitHandle in waitHandles)
                    {
                        // Each handle is touched separately with Operation.WaitAll, so the threads
                        // map sees one access per element.
                        ThreadsMapTracer.TouchSharedObject(waitHandle, Operation.WaitAll, afterburnerEntryContext);
                    }
                }

                // The set gets Once only when every handle is a Mutex, as decided by
                // IsMutexesOnly. Thread affinity is passed as true whatever the mix, and
                // wait-for-all is true.
                return AcquireSyncPrimitives(
                    afterburnerOptions,
                    IsMutexesOnly(waitHandles) ? DeadlockMonitor.DeadlockCheckInstruction.Once : DeadlockMonitor.DeadlockCheckInstruction.Periodic,
                    true,
                    true,
                    waitHandles,
                    millisecondsTimeout,
                    null,
                    delegate(WaitHandle[] handles, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // WaitHandle.WaitAll returns true with all handles acquired, or false on
                        // timeout. Index stays -1 because no single handle is singled out.
                        return acquired = WaitHandle.WaitAll(handles, ms, exitContext);
                    },
                    null);
                                              
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAll(5)");
            }

            return false;
        }

        public static int WaitHandleWaitAny(WaitHandle[] waitHandles, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // These WaitAny shortcuts also pass exitContext true.
                return WaitHandleWaitAny(waitHandles, Timeout.Infinite, true, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAny(1)");
            }

            // WaitHandle.WaitTimeout is the fallback after a logged internal failure, so callers
            // read it as a wait in which no handle was signaled.
            return WaitHandle.WaitTimeout;
        }

        public static int WaitHandleWaitAny(WaitHandle[] waitHandles, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitAny(waitHandles, (int)timeout.TotalMilliseconds, true, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAny(2)");
            }

            return WaitHandle.WaitTimeout;
        }

        public static int WaitHandleWaitAny(WaitHandle[] waitHandles, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleWaitAny(waitHandles, millisecondsTimeout, true, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAny(3)");
            }

            return WaitHandle.WaitTimeout;
        }

        public static int WaitHandleWaitAny(WaitHandle[] waitHandles, TimeSpan timeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try 
            {
                return WaitHandleWaitAny(waitHandles, (int)timeout.TotalMilliseconds, exitContext, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAny(4)");
            }

            return WaitHandle.WaitTimeout;
        }

        public static int WaitHandleWaitAny(WaitHandle[] waitHandles, int millisecondsTimeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (waitHandles == null)
                {
                    throw new UserException(new ArgumentNullException("waitHandles"));
                }

                for (int i = 0; i < waitHandles.Length; i++)
                {
                    if (waitHandles[i] == null)
                    {
                        throw new UserException(new ArgumentNullException("waitHandles[" + i.ToString() + "]"));
                    }
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    foreach (WaitHandle waitHandle in waitHandles)
                    {
                        ThreadsMapTracer.TouchSharedObject(waitHandle, Operation.WaitAny, afterburnerEntryContext);
                    }
                }

                // Wait-for-all is false here, and that flag is what ProcessBeforeWait and
                // ProcessAfterWait receive. The Once or Periodic choice follows the same all-mutex
                // rule as WaitHandleWaitAll.
                return AcquireSyncPrimitives(
                    afterburnerOptions,
                    IsMutexesOnly(waitHandles) ? DeadlockMonitor.DeadlockCheckInstruction.Once : DeadlockMonitor.DeadlockCheckInstruction.Periodic,
                    true,
                    false,
                    waitHandles,
                    millisecondsTimeout,
                    null,
                    delegate(WaitHandle[] handles, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // The index from WaitHandle.WaitAny is both the result and the acquired
                        // index; it equals WaitTimeout on timeout, making acquired false. For
                        // example, a return of 1 marks handles[1] as acquired and passes 1 on to
                        // ProcessAfterWait and to prediction.
                        index = WaitHandle.WaitAny(handles, ms, exitContext);
                        acquired = index != WaitHandle.WaitTimeout;
                        return index;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleWaitAny(5)");
            }

            return WaitHandle.WaitTimeout;
        }

        public static bool WaitHandleSignalAndWait(WaitHandle toSignal, WaitHandle toWaitOn, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // The short form waits without timeout and with exitContext false.
                return WaitHandleSignalAndWait(toSignal, toWaitOn, Timeout.Infinite, false, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleSignalAndWait(1)");
            }

            return false;
        }

        public static bool WaitHandleSignalAndWait(WaitHandle toSignal, WaitHandle toWaitOn, TimeSpan timeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return WaitHandleSignalAndWait(toSignal, toWaitOn, (int)timeout.TotalMilliseconds, exitContext, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleSignalAndWait(2)");
            }

            return false;
        }

        public static bool WaitHandleSignalAndWait(WaitHandle toSignal, WaitHandle toWaitOn, int millisecondsTimeout, bool exitContext, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (toSignal == null)
                {
                    throw new UserException(new ArgumentNullException("toSignal"));
                }

                if (toWaitOn == null)
                {
                    throw new UserException(new ArgumentNullException("toWaitOn"));
                }

                // Prediction is told of a release only when toSignal is a Mutex, the one kind of
                // signaled handle owned by a thread; semaphores and events get no release record.
                if (afterburnerOptions.DeadlockPredictionEnabled &&
                    (toSignal is Mutex))
                {
                    DeadlockPredictionTracer.ReleaseSyncPrimitive(toSignal);
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    // The threads map gets both handles, each combined with AcquireRelease.
                    // toSignal is flagged by its kind (Mutex, Semaphore, otherwise Event), and
                    // toWaitOn is flagged as Mutex or as a generic WaitHandle.
                    ThreadsMapTracer.TouchSharedObject(
                        toSignal, Operation.AcquireRelease | 
                            (toSignal is Mutex ? Operation.Mutex : (toSignal is Semaphore ? Operation.Semaphore : Operation.Event)), 
						afterburnerEntryContext);
                    ThreadsMapTracer.TouchSharedObject(
                        toWaitOn, Operation.AcquireRelease | 
                            (toWaitOn is Mutex ? Operation.Mutex : Operation.WaitHandle), 
						afterburnerEntryContext);
                }

                // Only toWaitOn is the waited primitive. The Once or Periodic choice and the
                // thread-affinity flag depend on whether it is a Mutex, as in WaitHandleWaitOne.
                return AcquireSyncPrimitives(
                    afterburnerOptions, 
                    toWaitOn is Mutex ? DeadlockMonitor.DeadlockCheckInstruction.Once : DeadlockMonitor.DeadlockCheckInstruction.Periodic,
                    toWaitOn is Mutex,
                    true,
                    new WaitHandle[] { toWaitOn }, 
                    millisecondsTimeout,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The release of toSignal is recorded from within the before-wait step,
                        // one level (count 1) for the thread taken from threadState.ThreadObject.
                        // Fresh locals receive the results and are discarded, so no after-release
                        // step follows for toSignal.
                        int savedReentrancyCount = 1;
                        SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState = null;
                        ThreadState ts = null;
                        DeadlockMonitor.Instance.ProcessBeforeRelease<WaitHandle>(
                            toSignal,
                            threadState.ThreadObject,
                            ref savedReentrancyCount,
                            null,
                            stackTrace,
                            ref syncPrimitiveState,
                            ref ts);
                    },
                    delegate(WaitHandle[] handles, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // WaitHandle.SignalAndWait signals toSignal and waits on toWaitOn in a
                        // single call; its bool is both the result and acquired.
                        return acquired = WaitHandle.SignalAndWait(toSignal, handles[0], ms, exitContext);
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.WaitHandleSignalAndWait(3)");
            }

            return false;
        }

        #endregion System.Threading.WaitHandle replacements


        #region System.Threading.Mutex replacements

        public static Mutex MutexConstructor(AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            // A mutex built without arguments is not initially owned and has no name.
            return MutexConstructor(false, afterburnerEntryContext, afterburnerOptions);
        }

        public static Mutex MutexConstructor(bool initiallyOwned, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            bool createdNew;
            // With a null name the mutex is unnamed, and createdNew is discarded.
            return MutexConstructor(initiallyOwned, null, out createdNew, afterburnerEntryContext, afterburnerOptions);
        }

        public static Mutex MutexConstructor(bool initiallyOwned, string name, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            bool createdNew;
            return MutexConstructor(initiallyOwned, name, out createdNew, afterburnerEntryContext, afterburnerOptions);
        }

        public static Mutex MutexConstructor(bool initiallyOwned, string name, out bool createdNew, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            // The real Mutex is created first and outside any try block. Exceptions from the Mutex
            // constructor therefore reach the caller directly, before any state is registered.
            Mutex mutex = new Mutex(initiallyOwned, name, out createdNew);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                // A MutexState is built on the calling thread and registered from the queued
                // delegate. The delegate also fetches the creating thread's state so it can report
                // it.
                SyncPrimitiveState.MutexState mutexState = new SyncPrimitiveState.MutexState(mutex, name);
                Thread thread = Thread.CurrentThread;
                // A stack trace is captured only when the mutex starts owned, because only then is
                // an acquisition recorded.
                string stackTrace = initiallyOwned ? Utils.GetStackTrace(afterburnerOptions) : null;
                DeadlockMonitor.Instance.EnqueueFunc(
                    thread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = DeadlockMonitor.Instance.GetThreadState(thread);
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(mutexState);
                        if (initiallyOwned)
                        {
                            // An initially owned mutex is recorded as acquired once (count 1) by
                            // the creating thread, with the captured stack trace.
                            mutexState.SetAcquiringThread(threadState, 1, stackTrace);
                        }
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				// The name goes onto the entry context before the touch, which records creation
				// with Operation.None.
				afterburnerEntryContext.NamedObjectName = name;
				ThreadsMapTracer.TouchSharedObject(mutex, Operation.None, afterburnerEntryContext);
			}

            return mutex;
        }

        public static Mutex MutexConstructor(bool initiallyOwned, string name, out bool createdNew, MutexSecurity mutexSecurity, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            // Same steps as the overload above, with the MutexSecurity handed to the Mutex
            // constructor.
            Mutex mutex = new Mutex(initiallyOwned, name, out createdNew, mutexSecurity);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                SyncPrimitiveState.MutexState mutexState = new SyncPrimitiveState.MutexState(mutex, name);
                Thread thread = Thread.CurrentThread;
                string stackTrace = initiallyOwned ? Utils.GetStackTrace(afterburnerOptions) : null;
                DeadlockMonitor.Instance.EnqueueFunc(
                    Thread.CurrentThread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = DeadlockMonitor.Instance.GetThreadState(thread);
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(mutexState);
                        if (initiallyOwned)
                        {
                            mutexState.SetAcquiringThread(threadState, 1, stackTrace);
                        }
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				afterburnerEntryContext.NamedObjectName = name;
				ThreadsMapTracer.TouchSharedObject(mutex, Operation.None, afterburnerEntryContext);
			}

            return mutex;
        }

        public static void MutexRelease(Mutex mutex, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (mutex == null)
                {
                    throw new UserException(new ArgumentNullException("mutex"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(mutex, Operation.AcquireRelease, afterburnerEntryContext);
                }

                // A mutex release has thread affinity true, so prediction forgets the mutex and no
                // stack trace is captured for detection. ReleaseMutex throws when the thread does
                // not own the mutex, and that exception is wrapped for the application.
                ReleaseSyncPrimitive<Mutex, DummyType>(
                    afterburnerOptions, 
                    true, 
                    mutex, 
                    1,
                    null,
                    delegate(Mutex mtx, int cnt)
                    {
                        mtx.ReleaseMutex();
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.MutexRelease");
            }
        }

        #endregion System.Threading.Mutex replacements


        #region System.Threading.Semaphore replacements

        public static Semaphore SemaphoreConstructor(int initialCount, int maximumCount, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            bool createdNew;
            // Unnamed semaphore; createdNew is discarded.
            return SemaphoreConstructor(initialCount, maximumCount, null, out createdNew, afterburnerEntryContext, afterburnerOptions);
        }

        public static Semaphore SemaphoreConstructor(int initialCount, int maximumCount, string name, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            bool createdNew;
            return SemaphoreConstructor(initialCount, maximumCount, name, out createdNew, afterburnerEntryContext, afterburnerOptions);
        }

        public static Semaphore SemaphoreConstructor(int initialCount, int maximumCount, string name, out bool createdNew, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            // Created before registration and outside a try block, as with the mutex constructors.
            Semaphore semaphore = new Semaphore(initialCount, maximumCount, name, out createdNew);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                // The state keeps the initial and maximum counts. No thread state is reported,
                // because creating a semaphore records no ownership, unlike an initially owned
                // mutex.
                SyncPrimitiveState.SemaphoreState semaphoreState = new SyncPrimitiveState.SemaphoreState(semaphore, initialCount, maximumCount, name);
                DeadlockMonitor.Instance.EnqueueFunc(
                    Thread.CurrentThread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = null;
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(semaphoreState);
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				afterburnerEntryContext.NamedObjectName = name;
				ThreadsMapTracer.TouchSharedObject(semaphore, Operation.None, afterburnerEntryContext);
			}

            return semaphore;
        }        

        public static Semaphore SemaphoreConstructor(int initialCount, int maximumCount, string name, out bool createdNew, SemaphoreSecurity semaphoreSecurity, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            // Same steps as the overload above, with SemaphoreSecurity passed to the Semaphore
            // constructor.
            Semaphore semaphore = new Semaphore(initialCount, maximumCount, name, out createdNew, semaphoreSecurity);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                SyncPrimitiveState.SemaphoreState semaphoreState = new SyncPrimitiveState.SemaphoreState(semaphore, initialCount, maximumCount, name);
                DeadlockMonitor.Instance.EnqueueFunc(
                    Thread.CurrentThread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = null;
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(semaphoreState);
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				afterburnerEntryContext.NamedObjectName = name;
				ThreadsMapTracer.TouchSharedObject(semaphore, Operation.None, afterburnerEntryContext);
			}

            return semaphore;
        }       

        public static int SemaphoreRelease(Semaphore semaphore, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // A plain release frees one count.
                return SemaphoreRelease(semaphore, 1, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.SemaphoreRelease(1)");
            }
            // -1 is returned after a logged internal failure; Semaphore.Release returns a previous
            // count that is never negative, so -1 cannot be mistaken for a real result.
            return -1;
        }

        public static int SemaphoreRelease(Semaphore semaphore, int releaseCount, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (semaphore == null)
                {
                    throw new UserException(new ArgumentNullException("semaphore"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        semaphore, Operation.Release, afterburnerEntryContext);
                }

                // A semaphore has no owner, so thread affinity is false: prediction is not told,
                // and a stack trace is captured for detection. releaseCount is both the count
                // given to Semaphore.Release and the starting savedReentrancyCount for
                // ProcessBeforeRelease.
                return ReleaseSyncPrimitive<Semaphore, int>(
                    afterburnerOptions, 
                    false, 
                    semaphore, 
                    releaseCount,
                    null,
                    delegate(Semaphore sem, int cnt)
                    {
                        // Returns the semaphore's previous count. Releasing past maximumCount
                        // throws SemaphoreFullException, which ReleaseSyncPrimitive wraps for the
                        // application.
                        return sem.Release(cnt);
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.SemaphoreRelease(2)");
            }
            return -1;
        }

        #endregion System.Threading.Semaphore replacements


        #region System.Threading.EventWaitHandle replacements

        public static EventWaitHandle EventWaitHandleConstructor(bool initialState, EventResetMode mode, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            bool createdNew;
            // Unnamed event; createdNew is discarded.
            return EventWaitHandleConstructor(initialState, mode, null, out createdNew, afterburnerEntryContext, afterburnerOptions);
        }

        public static EventWaitHandle EventWaitHandleConstructor(bool initialState, EventResetMode mode, string name, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            bool createdNew;
            return EventWaitHandleConstructor(initialState, mode, name, out createdNew, afterburnerEntryContext, afterburnerOptions);
        }

        public static EventWaitHandle EventWaitHandleConstructor(bool initialState, EventResetMode mode, string name, out bool createdNew, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            EventWaitHandle eventHandle = new EventWaitHandle(initialState, mode, name, out createdNew);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                // The state records the initial signal state and whether the event resets
                // automatically, which is true only for EventResetMode.AutoReset.
                SyncPrimitiveState.EventState eventState = new SyncPrimitiveState.EventState(eventHandle, initialState, mode == EventResetMode.AutoReset, name);
                DeadlockMonitor.Instance.EnqueueFunc(
                    Thread.CurrentThread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = null;
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(eventState);
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				afterburnerEntryContext.NamedObjectName = name;
				ThreadsMapTracer.TouchSharedObject(eventHandle, Operation.None, afterburnerEntryContext);
			}

            return eventHandle;
        }

        public static EventWaitHandle EventWaitHandleConstructor(bool initialState, EventResetMode mode, string name, out bool createdNew, EventWaitHandleSecurity eventSecurity, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            EventWaitHandle eventHandle = new EventWaitHandle(initialState, mode, name, out createdNew, eventSecurity);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                SyncPrimitiveState.EventState eventState = new SyncPrimitiveState.EventState(eventHandle, initialState, mode == EventResetMode.AutoReset, name);
                DeadlockMonitor.Instance.EnqueueFunc(
                    Thread.CurrentThread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = null;
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(eventState);
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				afterburnerEntryContext.NamedObjectName = name;
				ThreadsMapTracer.TouchSharedObject(eventHandle, Operation.None, afterburnerEntryContext);
			}

            return eventHandle;
        }

        public static AutoResetEvent AutoResetEventConstructor(bool initialState, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            AutoResetEvent eventHandle = new AutoResetEvent(initialState);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                // Same registration as the general event constructor, with the auto-reset flag
                // fixed at true and no name. NamedObjectName is left untouched on the entry
                // context before the threads map sees the event.
                SyncPrimitiveState.EventState eventState = 
                    new SyncPrimitiveState.EventState(eventHandle, initialState, true, null);
                DeadlockMonitor.Instance.EnqueueFunc(
                    Thread.CurrentThread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = null;
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(eventState);
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				ThreadsMapTracer.TouchSharedObject(eventHandle, Operation.None, afterburnerEntryContext);
			}

            return eventHandle;
        }

        public static ManualResetEvent ManualResetEventConstructor(bool initialState, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            ManualResetEvent eventHandle = new ManualResetEvent(initialState);
            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                // The manual-reset variant registers the flag as false, also without a name.
                SyncPrimitiveState.EventState eventState = 
                    new SyncPrimitiveState.EventState(eventHandle, initialState, false, null);
                DeadlockMonitor.Instance.EnqueueFunc(
                    Thread.CurrentThread,
                    delegate(out ThreadState threadState)
                    {
                        threadState = null;
                        DeadlockMonitor.Instance.AddSyncPrimitiveState(eventState);
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

			if (afterburnerOptions.ThreadsMapEnabled)
			{
				ThreadsMapTracer.TouchSharedObject(eventHandle, Operation.None, afterburnerEntryContext);
			}

            return eventHandle;
        }

        public static bool EventWaitHandleSet(EventWaitHandle eventHandle, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try 
            {
                if (eventHandle == null)
                {
                    throw new UserException(new ArgumentNullException("eventHandle"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(eventHandle, Operation.Set, afterburnerEntryContext);
                }

                // Set is modeled as a release without thread affinity and with a count of 1; the
                // bool from EventWaitHandle.Set is returned.
                return ReleaseSyncPrimitive<EventWaitHandle, bool>(
                    afterburnerOptions, 
                    false, 
                    eventHandle, 
                    1,
                    null,
                    delegate(EventWaitHandle evtHndl, int cnt)
                    {
                        return evtHndl.Set();
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.EventWaitHandleSet");
            }

            return false;
        }

        public static bool EventWaitHandleReset(EventWaitHandle eventHandle, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try 
            {
                if (eventHandle == null)
                {
                    throw new UserException(new ArgumentNullException("eventHandle"));
                }

                // Set by the release delegate to Reset's result and read by the after-release
                // delegate, which ReleaseSyncPrimitive queues after the real call.
                bool eventHandleLocked = false;

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(eventHandle, Operation.Reset, afterburnerEntryContext);
                }

                // Reset is also modeled as a release, and it passes an after-release delegate so
                // the resetting thread can be recorded on the event state.
                return ReleaseSyncPrimitive<EventWaitHandle, bool>(
                    afterburnerOptions, 
                    false, 
                    eventHandle, 
                    1,
                    null,
                    delegate(EventWaitHandle evtHndl, int cnt)
                    {
                        return eventHandleLocked = evtHndl.Reset();
                    },
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState, int savedReentrancyCount)
                    {
                        // The as-cast yields null for any other state type. The event is marked as
                        // locked by the resetting thread only when that cast succeeds and Reset
                        // returned true.
                        SyncPrimitiveState.EventState eventState = syncPrimitiveState as SyncPrimitiveState.EventState;
                        if (eventHandleLocked && eventState != null)
                        {
                            eventState.SetLockingThread(threadState);
                        }
                    });
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.EventWaitHandleReset");
            }

            return false;
        }

        #endregion System.Threading.EventWaitHandle replacements


        #region System.Threading.ReaderWriterLock replacements

        public static void AcquireReaderLock(ReaderWriterLock readerWriterLock, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // The TimeSpan is truncated to whole milliseconds, as elsewhere.
                AcquireReaderLock(readerWriterLock, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.AcquireReaderLock(1)");
            }
        }

        public static void AcquireReaderLock(ReaderWriterLock readerWriterLock, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Read, afterburnerEntryContext);
                }

                // DummyType is the return type because ReaderWriterLock.AcquireReaderLock returns
                // nothing. The call passes Once, thread affinity true and wait-for-all true.
                AcquireSyncPrimitives<ReaderWriterLock, DummyType>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true,
                    true,
                    new ReaderWriterLock[] { readerWriterLock },
                    millisecondsTimeout,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The state registered for a ReaderWriterLock object is read through a
                        // cast to ReadLockState. Its WriteState describes the writer side of the
                        // same lock.
                        SyncPrimitiveState.ReadLockState syncPrimitiveState = (SyncPrimitiveState.ReadLockState)syncPrimitiveStates[0];
                        if (syncPrimitiveState.WriteState.IsOwner(threadState))
                        {
                            // spoof the original behaviour of ReaderWriterLock.AcquireReaderLock() that does not release a write lock owned by
                            // the current thread (see MSDN documentation for ReaderWriterLock).
                            syncPrimitiveStates[0] = syncPrimitiveState.WriteState;
                        }
                    },
                    delegate(ReaderWriterLock[] rwLocks, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // AcquireReaderLock returns nothing and throws ApplicationException on
                        // timeout, so reaching the next line means the lock is held. A timeout
                        // becomes an exception wrapped by AcquireSyncPrimitives rather than a
                        // false result.
                        rwLocks[0].AcquireReaderLock(ms);
                        acquired = true;
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.AcquireReaderLock(2)");
            }
        }

        public static void ReleaseReaderLock(ReaderWriterLock readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Read, afterburnerEntryContext);
                }

                // Thread affinity true and a count of 1: one nesting level of the reader lock is
                // released.
                ReleaseSyncPrimitive<ReaderWriterLock, DummyType>(
                    afterburnerOptions,
                    true,
                    readerWriterLock,
                    1,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        if (syncPrimitiveState != null)
                        {
                            SyncPrimitiveState.ReadLockState readLockState = (SyncPrimitiveState.ReadLockState)syncPrimitiveState;
                            if (readLockState.WriteState.IsOwner(threadState))
                            {
                                // spoof the original behaviour of ReaderWriterLock.ReleaseReaderLock() that does not release a write lock owned by
                                // the current thread (see MSDN documentation for ReaderWriterLock).
                                syncPrimitiveState = readLockState.WriteState;
                            }
                        }
                        return syncPrimitiveState;
                    },
                    delegate(ReaderWriterLock rwLock, int cnt)
                    {
                        rwLock.ReleaseReaderLock();
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ReleaseReaderLock");
            }
        }

        public static void AcquireWriterLock(ReaderWriterLock readerWriterLock, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                AcquireWriterLock(readerWriterLock, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.AcquireWriterLock(1)");
            }
        }

        public static void AcquireWriterLock(ReaderWriterLock readerWriterLock, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Write, afterburnerEntryContext);
                }

                AcquireSyncPrimitives<ReaderWriterLock, DummyType>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true,
                    true,
                    new ReaderWriterLock[] { readerWriterLock },
                    millisecondsTimeout,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // A writer request always swaps in the WriteState, so the wait is recorded
                        // on the writer side rather than on the reader state.
                        SyncPrimitiveState.ReadLockState readLockState = (SyncPrimitiveState.ReadLockState)syncPrimitiveStates[0];
                        SyncPrimitiveState.WriteLockState writeLockState = readLockState.WriteState;
                        syncPrimitiveStates[0] = writeLockState;
                    },
                    delegate(ReaderWriterLock[] rwLocks, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // Like AcquireReaderLock, AcquireWriterLock signals timeout only by
                        // throwing, so acquired is set once it returns.
                        rwLocks[0].AcquireWriterLock(ms);
                        acquired = true;
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.AcquireWriterLock(2)");
            }
        }

        public static void ReleaseWriterLock(ReaderWriterLock readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Write, afterburnerEntryContext);
                }

                ReleaseSyncPrimitive<ReaderWriterLock, DummyType>(
                    afterburnerOptions,
                    true,
                    readerWriterLock,
                    1,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        if (syncPrimitiveState != null)
                        {
                            // Releasing a writer level is recorded on the WriteState reached from
                            // the registered ReadLockState; a null state passes through.
                            SyncPrimitiveState.ReadLockState readLockState = (SyncPrimitiveState.ReadLockState)syncPrimitiveState;
                            SyncPrimitiveState.WriteLockState writeLockState = readLockState.WriteState;
                            syncPrimitiveState = writeLockState;
                        }
                        return syncPrimitiveState;
                    },
                    delegate(ReaderWriterLock rwLock, int cnt)
                    {
                        rwLock.ReleaseWriterLock();
                        return null;
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ReleaseWriterLock");
            }
        }

        public static LockCookie UpgradeToWriterLock(ReaderWriterLock readerWriterLock, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // The TimeSpan is truncated to whole milliseconds; default(LockCookie) below is
                // the fallback after a logged internal failure.
                return UpgradeToWriterLock(readerWriterLock, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);                
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.UpgradeToWriterLock(1)");
            }
            return default(LockCookie);
        }

        public static LockCookie UpgradeToWriterLock(ReaderWriterLock readerWriterLock, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                // The reader lock must already be held. This check runs before any tracer is told,
                // and a failure reaches the application as a UserException.
                if (!readerWriterLock.IsReaderLockHeld)
                {
                    throw new UserException(new Exception("The thread does not own the reader lock"));
                }

                if (afterburnerOptions.DeadlockPredictionEnabled)
                {
                    // The upgrade gives up the reader lock while acquiring the writer lock, so
                    // prediction forgets the lock first. AcquireSyncPrimitives records the new
                    // acquisition after success.
                    DeadlockPredictionTracer.ReleaseSyncPrimitive(readerWriterLock);
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Upgrade, afterburnerEntryContext);
                }

                // savedReentrancyCount and savedLockCookie carry values from the before-wait and
                // acquisition delegates to the after-wait delegate.
                int savedReentrancyCount = -1;
                LockCookie savedLockCookie = default(LockCookie);

                return AcquireSyncPrimitives<ReaderWriterLock, LockCookie>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true,
                    true,
                    new ReaderWriterLock[] { readerWriterLock },
                    millisecondsTimeout,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The read state is released for all nesting levels, with the released
                        // count written back into savedReentrancyCount. The wait is then recorded
                        // on the WriteState in its place.
                        SyncPrimitiveState.ReadLockState readLockState = (SyncPrimitiveState.ReadLockState)syncPrimitiveStates[0];
                        SyncPrimitiveState.WriteLockState writeLockState = readLockState.WriteState;
                        savedReentrancyCount = RELEASE_ALL;
                        readLockState.SetReleasingThread(threadState, ref savedReentrancyCount, null);
                        syncPrimitiveStates[0] = writeLockState;
                    },
                    delegate(ReaderWriterLock[] rwLocks, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;

                        LockCookie result = default(LockCookie);

                        // The upgrade is tried in slices of at most one second, so a deadlock
                        // detected meanwhile can be thrown between slices. msLeft counts down the
                        // remaining budget and stays untouched with an infinite timeout.
                        int msLeft = ms;
                        do
                        {
                            int msInterval;
                            if (ms == Timeout.Infinite)
                            {
                                msInterval = 1000;   // 1 second intervals while waiting - will throw exception if dealock occurs
                            }
                            else
                            {
                                // For a 2500 ms timeout the slices are 1000, 1000 and 500, with
                                // msLeft going 1500, 500 and 0; after the third timed-out slice
                                // the exception is rethrown. A 0 ms timeout gives one zero-length
                                // try.
                                msInterval = msLeft > 1000 ? 1000 : msLeft;
                                msLeft -= msInterval;
                            }
                            try
                            {
                                // A successful upgrade returns the cookie and leaves the loop at
                                // once, skipping the deadlock check below.
                                result = rwLocks[0].UpgradeToWriterLock(msInterval);
                                break; // if there was no ApplicationException thrown then we have acquired a lock, so break out of the while loop
                            }
                            catch (ApplicationException ex)
                            {
                                // Only the timeout HRESULT (0x800705B4; Mono raises 0x80131600)
                                // means the upgrade attempt ran out of its interval. Any other ApplicationException is the caller's own
                                // failure, so it propagates at once and the caller sees it
                                // unchanged.
                                if (Marshal.GetHRForException(ex) != -2147023436 && Marshal.GetHRForException(ex) != -2146232832)
                                {
                                    // Throwing from the delegate hands the ApplicationException to
                                    // AcquireSyncPrimitives. That method wraps it in a
                                    // UserException, or throws a pending deadlock exception in its
                                    // place.
                                    throw;
                                }
                                // With an infinite timeout msLeft stays -1 and never reaches 0, so
                                // only a success, another exception or a detected deadlock ends
                                // the loop.
                                if (msLeft == 0)
                                {
                                    throw; // finish waiting if the timeout has expired
                                }
                                // repeat the while
                            }

                            // deadlock check
                            DeadlockException deadlockException = DeadlockMonitor.Instance.GetAndResetDeadlockException();
                            // A pending deadlock exception ends the wait between slices. Wrapping
                            // it in UserException makes AcquireSyncPrimitives rethrow it as it is,
                            // rather than checking for a deadlock again.
                            if (deadlockException != null)
                            {
                                throw new UserException(deadlockException);
                            }
                        }
                        while (true);

                        // acquired and savedLockCookie are set only after the loop exits through a
                        // successful upgrade.
                        acquired = true;
                        savedLockCookie = result;


                        return result;
                    },
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The cookie is stored with type Upgrade and with the reader nesting count
                        // released before the wait. DowngradeFromWriterLock later looks it up to
                        // restore those reader levels.
                        DeadlockMonitor.Instance.AddLockCookieState(
                            savedLockCookie, SyncPrimitiveState.LockCookieType.Upgrade, savedReentrancyCount);
                        return true;
                    });
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.UpgradeToWriterLock(2)");
            }

            return default(LockCookie);
        }

        public static void DowngradeFromWriterLock(ReaderWriterLock readerWriterLock, ref LockCookie lockCookie, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                // The writer lock must be held; otherwise the call fails as a UserException before
                // anything is recorded.
                if (!readerWriterLock.IsWriterLockHeld)
                {
                    throw new UserException(new Exception("The thread does not own the writer lock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Downgrade, afterburnerEntryContext);
                }

                // The stack trace is captured here because the re-acquired reader lock needs it
                // for both SetAcquiringThread and prediction. ReleaseSyncPrimitive captures none
                // for primitives with thread affinity.
                string stackTrace = null;
                if (afterburnerOptions.DeadlockDetectionEnabled || afterburnerOptions.DeadlockPredictionEnabled)
                {
                    stackTrace = Utils.GetStackTrace(afterburnerOptions);
                }

                // Anonymous methods cannot use a ref parameter, so the cookie is copied into two
                // locals. One is read by the before-release delegate; the other is updated by the
                // release delegate and copied back into lockCookie after the call.
                LockCookie cookieForPreprocessDelegate = lockCookie;
                LockCookie cookieForReleaseDelegate = lockCookie;

                // RELEASE_ALL is passed because ReaderWriterLock.DowngradeFromWriterLock gives up
                // the writer lock whatever its nesting count.
                ReleaseSyncPrimitive<ReaderWriterLock, DummyType>(
                    afterburnerOptions,
                    true,
                    readerWriterLock,
                    RELEASE_ALL,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        if (syncPrimitiveState != null)
                        {
                            SyncPrimitiveState.ReadLockState readLockState = (SyncPrimitiveState.ReadLockState)syncPrimitiveState;
                            SyncPrimitiveState.WriteLockState writeLockState = readLockState.WriteState;
                            syncPrimitiveState = writeLockState;

                            // The cookie must have been stored by UpgradeToWriterLock. A missing
                            // cookie, or one typed Reader or Writer by ReleaseLock, throws.
                            SyncPrimitiveState.LockCookieState lockCookieState = 
                                DeadlockMonitor.Instance.GetLockCookieState(cookieForPreprocessDelegate);

                            if (lockCookieState == null)
                            {
                                throw new Exception("LockCookie was not found");
                            }

                            if (lockCookieState.Type != SyncPrimitiveState.LockCookieType.Upgrade)
                            {
                                throw new Exception("LockCookie has incorrect type " + lockCookieState.Type.ToString());
                            }

                            // The reader levels released by the upgrade go back to the thread that
                            // owns the writer state, using the count saved in the cookie. For
                            // example, three reader levels held before the upgrade come back as
                            // three.
                            readLockState.SetAcquiringThread(
                                writeLockState.OwnerThreadState, lockCookieState.ReentrancyCount, stackTrace);
                        }
                        return syncPrimitiveState;
                    },
                    delegate(ReaderWriterLock rwLock, int cnt)
                    {
                        // The cookie copy is passed by ref, and whatever DowngradeFromWriterLock
                        // leaves in it is kept for copying back to the caller.
                        LockCookie lc = cookieForReleaseDelegate;
                        rwLock.DowngradeFromWriterLock(ref lc);
                        cookieForReleaseDelegate = lc;
                        return null;
                    },
                    null);

                lockCookie = cookieForReleaseDelegate;

                if (afterburnerOptions.DeadlockPredictionEnabled)
                {
                    // Prediction records the reader lock as acquired again only after the
                    // downgrade has returned, pairing with the release recorded by
                    // UpgradeToWriterLock.
                    DeadlockPredictionTracer.AcquireSyncPrimitive(readerWriterLock, stackTrace);
                }
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.DowngradeFromWriterLock");
            }
        }

        public static LockCookie ReleaseLock(ReaderWriterLock readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                // savedLockCookie and savedLockCookieType carry values from the release and
                // before-release delegates to the after-release delegate. Upgrade is only the
                // starting value, replaced when the before-release delegate runs.
                LockCookie savedLockCookie = default(LockCookie);
                SyncPrimitiveState.LockCookieType savedLockCookieType = SyncPrimitiveState.LockCookieType.Upgrade;

                // No threads-map touch is made here. RELEASE_ALL with thread affinity true means
                // prediction forgets the lock, and ProcessBeforeRelease receives the all-levels
                // marker by ref through ReleaseSyncPrimitive's savedReentrancyCount.
                return ReleaseSyncPrimitive<ReaderWriterLock, LockCookie>(
                    afterburnerOptions,
                    true,
                    readerWriterLock,
                    RELEASE_ALL,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        SyncPrimitiveState.ReadLockState readLockState = (SyncPrimitiveState.ReadLockState)syncPrimitiveState;
                        SyncPrimitiveState.WriteLockState writeLockState = readLockState.WriteState;
                        // If the thread owns the writer side, the release is recorded on the
                        // WriteState and the cookie is typed Writer. Otherwise the reader state is
                        // released and the cookie is typed Reader.
                        if (writeLockState.IsOwner(threadState))
                        {
                            syncPrimitiveState = writeLockState;
                            savedLockCookieType = SyncPrimitiveState.LockCookieType.Writer;
                        }
                        else
                        {
                            savedLockCookieType = SyncPrimitiveState.LockCookieType.Reader;
                        }
                        return syncPrimitiveState;
                    },
                    delegate(ReaderWriterLock rwLock, int cnt)
                    {
                        // ReleaseLock returns the cookie that a later RestoreLock call takes; it
                        // is kept in savedLockCookie so the after-release delegate can store it.
                        LockCookie result = rwLock.ReleaseLock();
                        savedLockCookie = result;
                        return result;
                    },
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState, int savedReentrancyCount)
                    {
                        // The stored cookie state carries the type and the nesting count left in
                        // savedReentrancyCount by the release step; RestoreLock reads the count
                        // back.
                        DeadlockMonitor.Instance.AddLockCookieState(savedLockCookie, savedLockCookieType, savedReentrancyCount);
                    });                
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ReleaseLock");
            }

            return default(LockCookie);
        }

        public static void RestoreLock(ReaderWriterLock readerWriterLock, ref LockCookie lockCookie, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                // As in DowngradeFromWriterLock, the ref cookie is copied into locals for the
                // anonymous methods and copied back at the end.
                LockCookie cookieForPreprocessDelegate = lockCookie;
                LockCookie cookieForAcquisitionDelegate = lockCookie;
                int savedReentrancyCount = -1;

                // RestoreLock takes no timeout, so Timeout.Infinite is passed. The registered
                // state is used as it is, with no swap to the writer side.
                AcquireSyncPrimitives<ReaderWriterLock, DummyType>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true,
                    true,
                    new ReaderWriterLock[] { readerWriterLock },
                    Timeout.Infinite,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The cookie must have been stored earlier through AddLockCookieState. Its
                        // saved nesting count is what the after-wait step restores, and its type
                        // is not checked here.
                        SyncPrimitiveState.LockCookieState lockCookieState =
                            DeadlockMonitor.Instance.GetLockCookieState(cookieForPreprocessDelegate);

                        if (lockCookieState == null)
                        {
                            throw new Exception("LockCookie was not found");
                        }

                        savedReentrancyCount = lockCookieState.ReentrancyCount;
                    },
                    delegate(ReaderWriterLock[] rwLocks, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        LockCookie lc = cookieForAcquisitionDelegate;
                        // ReaderWriterLock.RestoreLock takes the cookie by ref and returns
                        // nothing, so acquired is set once it returns.
                        rwLocks[0].RestoreLock(ref lc);
                        acquired = true;
                        cookieForAcquisitionDelegate = lc;
                        return null;
                    },
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The thread is recorded as acquiring the state with the saved count; for
                        // example, a cookie saved with a count of 2 restores two nesting levels.
                        syncPrimitiveStates[0].SetAcquiringThread(threadState, savedReentrancyCount, stackTrace);
                        return false;
                    });

                lockCookie = cookieForAcquisitionDelegate;
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.RestoreLock");
            }
        }

        #endregion System.Threading.ReaderWriterLock replacements


        #region System.Threading.ReaderWriterLockSlim replacements

        public static void EnterReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                // The slim lock is taken as a generic class type, and the real calls go through
                // ReaderWriterLockSlimProxy. A blocking enter is a TryEnter with Timeout.Infinite,
                // and its bool is dropped.
                TryEnterReadLock<ReaderWriterLockSlimT>(readerWriterLock, Timeout.Infinite, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.EnterReadLock");
            }
        }

        public static bool TryEnterReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                // The TimeSpan is truncated to whole milliseconds before the int overload does the
                // work.
                return TryEnterReadLock<ReaderWriterLockSlimT>(readerWriterLock, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.TryEnterReadLock(1)");
            }

            return false;
        }

        public static bool TryEnterReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try 
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Read, afterburnerEntryContext);
                }

                // No before-wait delegate is passed, so a read request waits on the registered
                // read state itself. The proxy's TryEnterReadLock is the acquisition delegate, and
                // its bool is the result.
                return AcquireSyncPrimitives<ReaderWriterLockSlimT, bool>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true,
                    true,
                    new ReaderWriterLockSlimT[] { readerWriterLock },
                    millisecondsTimeout,
                    null,
                    SyncPrimitiveState.ReaderWriterLockSlimProxy<ReaderWriterLockSlimT>.TryEnterReadLock,
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.TryEnterReadLock(2)");
            }

            return false;
        }

        public static void ExitReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Read, afterburnerEntryContext);
                }

                // One read level is released with thread affinity true, through the proxy's
                // ExitReadLock.
                ReleaseSyncPrimitive<ReaderWriterLockSlimT, DummyType>(
                    afterburnerOptions,
                    true,
                    readerWriterLock,
                    1,
                    null,
                    SyncPrimitiveState.ReaderWriterLockSlimProxy<ReaderWriterLockSlimT>.ExitReadLock,
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ExitReadLock");
            }
        }

        public static void EnterUpgradeableReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                // A blocking upgradeable enter goes through the timed overload with
                // Timeout.Infinite, and its bool is dropped.
                TryEnterUpgradeableReadLock<ReaderWriterLockSlimT>(readerWriterLock, Timeout.Infinite, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.EnterUpgradeableReadLock");
            }
        }

        public static bool TryEnterUpgradeableReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                return TryEnterUpgradeableReadLock<ReaderWriterLockSlimT>(readerWriterLock, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.TryEnterUpgradeableReadLock(1)");
            }

            return false;
        }

        public static bool TryEnterUpgradeableReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Read, afterburnerEntryContext);
                }

                return AcquireSyncPrimitives<ReaderWriterLockSlimT, bool>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true,
                    true,
                    new ReaderWriterLockSlimT[] { readerWriterLock },
                    millisecondsTimeout,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // The registered ReadLockSlimState is swapped for its UpgradeState, so an
                        // upgradeable read is tracked apart from plain reads.
                        SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT> readLockState = (SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT>)syncPrimitiveStates[0];
                        SyncPrimitiveState.UpgradeLockSlimState<ReaderWriterLockSlimT> upgradeLockState = readLockState.UpgradeState;
                        syncPrimitiveStates[0] = upgradeLockState;
                    },
                    SyncPrimitiveState.ReaderWriterLockSlimProxy<ReaderWriterLockSlimT>.TryEnterUpgradeableReadLock,
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.TryEnterUpgradeableReadLock(2)");
            }

            return false;
        }

        public static void ExitUpgradeableReadLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try 
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Read, afterburnerEntryContext);
                }

                ReleaseSyncPrimitive<ReaderWriterLockSlimT, DummyType>(
                    afterburnerOptions,
                    true,
                    readerWriterLock,
                    1,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        // Exiting an upgradeable read is recorded on the same UpgradeState the
                        // enter used; a null state passes through.
                        if (syncPrimitiveState != null)
                        {
                            SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT> readLockState = 
                                (SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT>)syncPrimitiveState;
                            SyncPrimitiveState.UpgradeLockSlimState<ReaderWriterLockSlimT> upgradeLockState = 
                                readLockState.UpgradeState;
                            syncPrimitiveState = upgradeLockState;
                        }
                        return syncPrimitiveState;
                    },
                    SyncPrimitiveState.ReaderWriterLockSlimProxy<ReaderWriterLockSlimT>.ExitUpgradeableReadLock,
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ExitUpgradeableReadLock");
            }
        }

        public static void EnterWriteLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                // A blocking write enter goes through the timed overload with Timeout.Infinite,
                // and its bool is dropped.
                TryEnterWriteLock<ReaderWriterLockSlimT>(readerWriterLock, Timeout.Infinite, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.EnterWriteLock");
            }
        }

        public static bool TryEnterWriteLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                return TryEnterWriteLock<ReaderWriterLockSlimT>(readerWriterLock, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.TryEnterWriteLock(1)");
            }

            return false;
        }

        public static bool TryEnterWriteLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Write, afterburnerEntryContext);
                }

                return AcquireSyncPrimitives<ReaderWriterLockSlimT, bool>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    true,
                    true,
                    new ReaderWriterLockSlimT[] { readerWriterLock },
                    millisecondsTimeout,
                    delegate(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, ThreadState threadState, string stackTrace)
                    {
                        // A write request waits on the WriteState reached from the registered
                        // ReadLockSlimState.
                        SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT> readLockState = (SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT>)syncPrimitiveStates[0];
                        SyncPrimitiveState.WriteLockSlimState<ReaderWriterLockSlimT> writeLockState = readLockState.WriteState;
                        syncPrimitiveStates[0] = writeLockState;
                    },
                    SyncPrimitiveState.ReaderWriterLockSlimProxy<ReaderWriterLockSlimT>.TryEnterWriteLock,
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.TryEnterWriteLock(2)");
            }

            return false;
        }

        public static void ExitWriteLock<ReaderWriterLockSlimT>(ReaderWriterLockSlimT readerWriterLock, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions) where ReaderWriterLockSlimT : class
        {
            try
            {
                if (readerWriterLock == null)
                {
                    throw new UserException(new ArgumentNullException("readerWriterLock"));
                }

                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        readerWriterLock, Operation.Write, afterburnerEntryContext);
                }

                ReleaseSyncPrimitive<ReaderWriterLockSlimT, DummyType>(
                    afterburnerOptions,
                    true,
                    readerWriterLock,
                    1,
                    delegate(SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState, ThreadState threadState)
                    {
                        // Exiting a write level is recorded on the WriteState, matching
                        // TryEnterWriteLock.
                        if (syncPrimitiveState != null)
                        {
                            SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT> readLockState = 
                                (SyncPrimitiveState.ReadLockSlimState<ReaderWriterLockSlimT>)syncPrimitiveState;
                            SyncPrimitiveState.WriteLockSlimState<ReaderWriterLockSlimT> writeLockState = 
                                readLockState.WriteState;
                            syncPrimitiveState = writeLockState;
                        }
                        return syncPrimitiveState;
                    },
                    SyncPrimitiveState.ReaderWriterLockSlimProxy<ReaderWriterLockSlimT>.ExitWriteLock,
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ExitWriteLock");
            }
        }

        #endregion System.Threading.ReaderWriterLockSlim replacements


        #region System.Threading.Thread replacements

        public static void ThreadJoin(Thread thread, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // Joins without a timeout; the bool from the int overload is dropped.
                ThreadJoin(thread, Timeout.Infinite, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ThreadJoin(1)");
            }
        }

        public static bool ThreadJoin(Thread thread, TimeSpan timeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                return ThreadJoin(thread, (int)timeout.TotalMilliseconds, afterburnerEntryContext, afterburnerOptions);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ThreadJoin(2)");
            }

            return false;
        }

        public static bool ThreadJoin(Thread thread, int millisecondsTimeout, AfterburnerEntryContext afterburnerEntryContext, AfterburnerOptions afterburnerOptions)
        {
            try
            {
                if (afterburnerOptions.ThreadsMapEnabled)
                {
                    ThreadsMapTracer.TouchSharedObject(
                        thread, Operation.Join, afterburnerEntryContext);
                }

                // The joined thread is the waited primitive. Thread affinity false keeps
                // prediction from recording it as acquired, while detection still sees the wait
                // with the Once instruction.
                return AcquireSyncPrimitives<Thread, bool>(
                    afterburnerOptions,
                    DeadlockMonitor.DeadlockCheckInstruction.Once,
                    false,
                    true,
                    new Thread[] { thread },
                    millisecondsTimeout,
                    null,
                    delegate(Thread[] threads, int ms, out bool acquired, out int index)
                    {
                        acquired = false;
                        index = -1;
                        // Thread.Join's bool, false on timeout, is both the result and acquired.
                        return acquired = threads[0].Join(ms);
                    },
                    null);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "SyncPrimitiveEntries.ThreadJoin(3)");
            }

            return false;
        }

        #endregion System.Threading.Thread replacements


        #region Helper functions

        /// <summary>
        /// Shared acquisition path. It queues ProcessBeforeWait, runs acquisitionDelegate, queues
        /// ProcessAfterWait in a finally block, and then updates prediction on success. The
        /// before-wait step returns deadlockCheckInstruction to the monitor, and beforeWaitDelegate
        /// and afterWaitDelegate let each entry adjust the recorded states around the real call.
        /// </summary>
        private static AcquisitionReturnType AcquireSyncPrimitives<SyncPrimitiveType, AcquisitionReturnType>(
            AfterburnerOptions afterburnerOptions,
            DeadlockMonitor.DeadlockCheckInstruction deadlockCheckInstruction,
            bool syncPrimitiveHasThreadAffinity,
            bool isWaitingForAll,
            SyncPrimitiveType[] syncPrimitiveObjects,
            int millisecondsTimeout,
            DeadlockMonitor.BeforeWaitDelegate beforeWaitDelegate,
            AcquisitionDelegate<SyncPrimitiveType, AcquisitionReturnType> acquisitionDelegate,
            DeadlockMonitor.AfterWaitDelegate afterWaitDelegate)
                where SyncPrimitiveType : class
        {
            // These locals are captured by the queued delegates. The before-wait step fills
            // syncPrimitiveStates, threadState and processAfterWait, and the after-wait step reads
            // them together with the outcome of the acquisition.
            string stackTrace = null;
            AcquisitionReturnType result = default(AcquisitionReturnType);
            bool successfullyAcquired = false;
            int acquiredSyncPrimitiveIndex = -1;
            Thread thread = Thread.CurrentThread;
            List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates = null;
            ThreadState threadState = null;
            // Stays false unless ProcessBeforeWait completed, so the after-wait step does nothing
            // when detection is off or the before-wait step failed.
            bool processAfterWait = false;

            if (afterburnerOptions.DeadlockDetectionEnabled ||
                afterburnerOptions.DeadlockPredictionEnabled)
            {
                stackTrace = Utils.GetStackTrace(afterburnerOptions);
            }

            try
            {
                if (afterburnerOptions.DeadlockDetectionEnabled)
                {
                    // The before-wait step is queued for this thread before the real call. It
                    // returns the caller's check instruction when ProcessBeforeWait succeeds, and
                    // None otherwise.
                    DeadlockMonitor.Instance.EnqueueFunc(
                        thread,
                        delegate(out ThreadState ts)
                        {
                            ts = null;
                            try
                            {
                                List<SyncPrimitiveState.ISyncPrimitiveState> waitedSyncPrimitiveStates;
                                ThreadState waitingThreadState;
                                DeadlockMonitor.Instance.ProcessBeforeWait(
                                    isWaitingForAll, syncPrimitiveObjects, thread, beforeWaitDelegate, stackTrace, out waitedSyncPrimitiveStates, out waitingThreadState);
                                syncPrimitiveStates = waitedSyncPrimitiveStates;
                                threadState = waitingThreadState;
                                ts = waitingThreadState;
                                processAfterWait = true;
                                return deadlockCheckInstruction;
                            }
                            catch (UserException)
                            {
                            }
                            // A UserException from ProcessBeforeWait is swallowed inside the
                            // delegate; processAfterWait then stays false and no check is
                            // requested.
                            return DeadlockMonitor.DeadlockCheckInstruction.None;
                        });
                }

                try
                {
                    // The real operation runs here with the caller's objects and timeout. The
                    // delegate reports through out parameters whether anything was acquired and at
                    // which index, with -1 when no single element applies.
                    result = acquisitionDelegate(syncPrimitiveObjects, millisecondsTimeout, out successfullyAcquired, out acquiredSyncPrimitiveIndex);
                }
                catch (UserException ex)
                {
                    ex.Rethrow();
                }
                catch (Exception ex)
                {
                    // Any other failure of the real call is replaced by a pending deadlock
                    // exception when the monitor has one; otherwise the original exception is
                    // wrapped. In both cases GetAndResetDeadlockException clears the pending
                    // exception.
                    DeadlockException deadlockException = DeadlockMonitor.Instance.GetAndResetDeadlockException();
                    throw new UserException(deadlockException != null ? deadlockException : ex);
                }
            }
            finally
            {
                // The after-wait step is queued in finally, so it is queued even when the real
                // call threw. Each anonymous acquisition delegate here sets acquired false before
                // the real call, so successfullyAcquired is false in that case.
                if (afterburnerOptions.DeadlockDetectionEnabled)
                {
                    DeadlockMonitor.Instance.EnqueueFunc(
                        thread,
                        delegate(out ThreadState ts)
                        {
                            ts = null;
                            if (processAfterWait)
                            {
                                // successfullyAcquired is false on a timeout, which lets the
                                // monitor drop the wait without recording ownership.
                                DeadlockMonitor.Instance.ProcessAfterWait(
                                    isWaitingForAll, successfullyAcquired, acquiredSyncPrimitiveIndex, afterWaitDelegate, stackTrace, syncPrimitiveStates, threadState);
                                ts = threadState;
                                return DeadlockMonitor.DeadlockCheckInstruction.Done;
                            }
                            return DeadlockMonitor.DeadlockCheckInstruction.None;
                        });
                }
            }

            // Prediction is updated only after the wait has returned. A thrown or timed-out wait
            // skips this, so no acquisition is recorded for it.
            if (afterburnerOptions.DeadlockPredictionEnabled &&
                syncPrimitiveHasThreadAffinity && successfullyAcquired)
            {
                // Receives the same wait-for-all flag, object array and acquired index that
                // ProcessAfterWait got.
                DeadlockPredictionTracer.AcquireSyncPrimitives(
                    isWaitingForAll, syncPrimitiveObjects, acquiredSyncPrimitiveIndex, stackTrace);
            }

            // Reached only when the real call returned; a thrown call has already left through the
            // UserException above.
            return result;
        }

        /// <summary>
        /// Shared release path. Prediction is told first for primitives with an owner, the
        /// before-release step is queued, and the real release runs. An after-release step is
        /// queued only when the caller supplied afterReleaseDelegate.
        /// </summary>
        private static ReleaseReturnType ReleaseSyncPrimitive<SyncPrimitiveType, ReleaseReturnType>(
            AfterburnerOptions afterburnerOptions,
            bool syncPrimitiveHasThreadAffinity,
            SyncPrimitiveType syncPrimitiveObject,
            int releaseCount,
            DeadlockMonitor.BeforeReleaseDelegate beforeReleaseDelegate,
            ReleaseDelegate<SyncPrimitiveType, ReleaseReturnType> releaseDelegate,
            DeadlockMonitor.AfterReleaseDelegate afterReleaseDelegate)
                where SyncPrimitiveType : class
        {
            ReleaseReturnType result = default(ReleaseReturnType);
            // Seeded with releaseCount and passed by ref to ProcessBeforeRelease. The value left
            // there is what ProcessAfterRelease receives, which ReleaseLock relies on for its
            // cookie state.
            int savedReentrancyCount = releaseCount;
            Thread thread = Thread.CurrentThread;
            SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState = null;
            ThreadState threadState = null;
            bool processAfterRelease = false;

            // Prediction forgets the object before the real release, and only for primitives
            // passed with thread affinity, such as monitors, mutexes and reader-writer locks.
            if (afterburnerOptions.DeadlockPredictionEnabled &&
                syncPrimitiveHasThreadAffinity)
            {
                DeadlockPredictionTracer.ReleaseSyncPrimitive(syncPrimitiveObject);
            }

            if (afterburnerOptions.DeadlockDetectionEnabled)
            {
                string stackTrace = null;
                // A stack trace is captured only for releases without thread affinity, such as
                // Set, Reset, semaphore release and pulses. Owned primitives release with a null
                // trace.
                if (!syncPrimitiveHasThreadAffinity)
                {
                    stackTrace = Utils.GetStackTrace(afterburnerOptions);
                }

                DeadlockMonitor.Instance.EnqueueFunc(
                    thread,
                    delegate(out ThreadState ts)
                    {
                        ts = null;
                        try
                        {
                            // beforeReleaseDelegate may swap in a related state, such as a wait,
                            // writer or upgrade state, before the release is recorded. The state
                            // and thread state come back by ref.
                            DeadlockMonitor.Instance.ProcessBeforeRelease<SyncPrimitiveType>(
                                syncPrimitiveObject,
                                thread,
                                ref savedReentrancyCount,
                                beforeReleaseDelegate,
                                stackTrace,
                                ref syncPrimitiveState,
                                ref threadState);
                            ts = threadState;
                            // Set only when ProcessBeforeRelease completed, so the after-release
                            // step is skipped if that call threw a UserException, which this
                            // delegate swallows.
                            processAfterRelease = true;
                        }
                        catch (UserException)
                        {
                        }

                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

            try
            {
                // The real release runs even when the before-release step failed. Every exception
                // from it, UserException included, is wrapped in a new UserException for the
                // caller.
                result = releaseDelegate(syncPrimitiveObject, releaseCount);
            }
            catch (Exception ex)
            {
                throw new UserException(ex);
            }

            // Most releases pass no after-release delegate and so queue nothing more;
            // EventWaitHandleReset and ReleaseLock are the entries here that supply one.
            if (afterburnerOptions.DeadlockDetectionEnabled && afterReleaseDelegate != null)
            {
                DeadlockMonitor.Instance.EnqueueFunc(
                    thread,
                    delegate(out ThreadState ts)
                    {
                        ts = null;
                        if (processAfterRelease)
                        {
                            DeadlockMonitor.Instance.ProcessAfterRelease(
                                afterReleaseDelegate, savedReentrancyCount, syncPrimitiveState, threadState);
                            ts = threadState;
                        }
                        return DeadlockMonitor.DeadlockCheckInstruction.None;
                    });
            }

            return result;
        }

        /// <summary>
        /// acquired reports whether the wait obtained the primitives, and acquiredIndex reports
        /// which element, with -1 when none is singled out. The anonymous delegates in this class
        /// set both before the real call, so an exception leaves acquired false.
        /// </summary>
        private delegate AcquisitionReturnType AcquisitionDelegate<SyncPrimitiveType, AcquisitionReturnType>(
            SyncPrimitiveType[] objs, int ms, out bool acquired, out int acquiredIndex);

        /// <summary>
        /// releaseCount is passed to the real call. Among the delegates written here, only the
        /// semaphore release uses it; the others ignore it.
        /// </summary>
        private delegate ReleaseReturnType ReleaseDelegate<SyncPrimitiveType, ReleaseReturnType>(
            SyncPrimitiveType obj, int releaseCount);

        /// <summary>
        /// Decides whether a set of handles gets the Once check instruction. An empty array yields
        /// true because the loop never runs, and [Mutex, AutoResetEvent] yields false at the second
        /// element, where the loop stops.
        /// </summary>
        private static bool IsMutexesOnly(WaitHandle[] waitHandles)
        {
            bool isMutexesOnly = true;
            foreach (WaitHandle waitHandle in waitHandles)
            {
                if (!(waitHandle is Mutex))
                {
                    isMutexesOnly = false;
                    break;
                }
            }
            return isMutexesOnly;
        }

        #endregion Helper functions
	}
}
