/*
 * Wraps Monitor locking with two checks that can be switched on separately. Detection keeps a
 * wait-for graph under _lockObj: each lock object maps to a CSState holding its owner, and each
 * thread maps to a ThreadState holding the CSState it waits for. ThrowIfDeadlocked follows
 * owner-to-waited-lock links from a waiting thread and raises a DeadlockException when the chain
 * comes back to that thread. Prediction records each thread's lock nesting in a thread-static
 * ThreadCSUsageTrace and writes all traces to a file when the process or AppDomain ends. Callers
 * either use Enter, TryEnter and Exit, which also take and release the Monitor, or bracket their
 * own locking with BeforeCSEnter, AfterCSEnter, BeforeCSExit and AfterCS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using StackTrace = System.Diagnostics.StackTrace;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    public static class DeadlockDetector
    {
        /// <summary>
        /// Length of one Monitor.TryEnter slice in optimized mode; a deadlock is noticed at most
        /// about one slice after it forms.
        /// </summary>
        private const int DEFAULT_MONITOR_TRYENTER_TIMEOUT_MILLISECONDS = 1000;
        /// <summary>
        /// Frames skipped by new StackTrace(SKIP_FRAMES, true), which also captures file and line
        /// data, so the recorded trace starts past the two innermost frames.
        /// </summary>
        private const int SKIP_FRAMES = 2;
        /// <summary>
        /// Guards _csStates, _threadStates and every CSState and ThreadState reached through them;
        /// the cycle walk reads those links and must see them unchanged while it runs.
        /// </summary>
        private static readonly object _lockObj = new object();
        /// <summary>
        /// Keyed by the lock object itself; an entry is dropped when ClearOwnerThread reports true
        /// on release.
        /// </summary>
        private static readonly Dictionary<object, CSState> _csStates = new Dictionary<object, CSState>();
        private static readonly Dictionary<Thread, ThreadState> _threadStates = new Dictionary<Thread, ThreadState>();
        /// <summary>
        /// Every thread's prediction trace by managed thread id, guarded by locking the dictionary
        /// itself, so the unload handler can reach traces that other threads hold in their
        /// thread-static field.
        /// </summary>
        private static readonly Dictionary<int, ThreadCSUsageTrace> _threadCSUsageTraces = new Dictionary<int, ThreadCSUsageTrace>();
        /// <summary>
        /// Each thread sees its own copy, so recording an entry needs no lock once the trace
        /// exists.
        /// </summary>
        [ThreadStatic] 
        private static ThreadCSUsageTrace _threadCSUsageTrace;
        /// <summary>
        /// Set once by SetupDeadlockPredictionReporting; null means reporting has not been set up
        /// yet.
        /// </summary>
        private static string _reportDirPath;
        /// <summary>
        /// Blocks without limit through TryEnter with Timeout.Infinite, and the result is dropped.
        /// A UserException is passed on through its Throw method, while any other failure is logged
        /// and reported on the console instead of reaching the caller; the other public methods
        /// follow the same pattern.
        /// </summary>
        public static void Enter(object csObject, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            try
            {
                TryEnter(csObject, Timeout.Infinite, deadlockDetectorOptions);
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.Enter", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
        }

        /// <summary>
        /// Makes a single try with a zero timeout, so it returns at once; false also comes back
        /// after a logged internal failure.
        /// </summary>
        public static bool TryEnter(object csObject, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            try
            {
                return TryEnter(csObject, 0, deadlockDetectorOptions);
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.TryEnter(1)", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
            return false;
        }

        public static bool TryEnter(object csObject, TimeSpan timeout, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            try
            {
                // The cast truncates: a 1.9 ms timeout becomes 1 ms, and a TimeSpan of exactly -1
                // ms maps to Timeout.Infinite.
                return TryEnter(csObject, (int) timeout.TotalMilliseconds, deadlockDetectorOptions);
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.TryEnter(2)", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
            return false;
        }

        /// <summary>
        /// Runs prediction first. When detection is on, it then registers the current thread as
        /// waiting, takes the Monitor and turns the wait into ownership; with detection off it is a
        /// plain Monitor.TryEnter.
        /// </summary>
        public static bool TryEnter(object csObject, int millisecondsTimeout, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            try
            {
                if (csObject == null)
                    throw new UserException(new ArgumentNullException("csObject"));

                // Captured once and reused for the prediction record, the waiting record and the
                // acquisition record.
                string stackTrace = (new StackTrace(SKIP_FRAMES, true)).ToString();
                
                // Prediction complaints, such as a mismatched order, are only printed, so lock
                // acquisition still goes ahead.
                if (deadlockDetectorOptions.DeadlockPredictionEnabled)
                    try
                    {
                        CurrentThreadEnteringCS(csObject, stackTrace);
                    }
                    catch (UserException ex)
                    {
                        Logger.ConsoleWriteLine(ex.Message + "\r\n" + ex.StackTrace);
                    }

                if (deadlockDetectorOptions.DeadlockDetectionEnabled)
                {
                    bool entered = false;
                    CSState csState = null;
                    ThreadState threadState = null;
                    try
                    {
                        lock (_lockObj)
                        {
                            // States are created the first time a lock or thread is seen.
                            if (!_csStates.TryGetValue(csObject, out csState))
                                _csStates[csObject] = csState = new CSState(csObject);
                            if (!_threadStates.TryGetValue(Thread.CurrentThread, out threadState))
                                _threadStates[Thread.CurrentThread] = threadState = new ThreadState(Thread.CurrentThread);
                            // Re-entry by the owner skips wait registration, since a thread never
                            // waits for a lock it already holds. For example, if A owns L and
                            // enters L again, no cycle check runs.
                            if (csState.OwnerThread != threadState)
                            {
                                threadState.SetWaitingForCS(csState, stackTrace);
                                csState.IncrementWaitingThreads();
                                // Unoptimized mode walks the chain at every wait registration,
                                // while still under _lockObj.
                                if (!deadlockDetectorOptions.DeadlockDetectionOptimized)
                                    ThrowIfDeadlocked(threadState, deadlockDetectorOptions);
                            }
                        }

                        // The Monitor is taken outside _lockObj, so a blocked thread does not hold
                        // the bookkeeping lock.
                        if (!deadlockDetectorOptions.DeadlockDetectionOptimized)
                            entered = Monitor.TryEnter(csObject, millisecondsTimeout);
                        else
                        {
                            int leftTimeoutMilliseconds = millisecondsTimeout;
                            do
                            {
                                // Example: 2500 ms gives slices of 1000, 1000 and 500, with a
                                // deadlock check after each failed slice. A timeout of 0 gives one
                                // zero-length try, and Timeout.Infinite keeps slicing at 1000 ms
                                // until the lock is entered or a deadlock throws.
                                int monitorTryEnterTimeoutMilliseconds = leftTimeoutMilliseconds > DEFAULT_MONITOR_TRYENTER_TIMEOUT_MILLISECONDS ||
                                                                         leftTimeoutMilliseconds == Timeout.Infinite
                                    ? DEFAULT_MONITOR_TRYENTER_TIMEOUT_MILLISECONDS
                                    : leftTimeoutMilliseconds;
                                entered = Monitor.TryEnter(csObject, monitorTryEnterTimeoutMilliseconds);
                                if (entered)
                                    break;
                                // A failed slice means the owner still holds the lock, so the
                                // chain is walked again under _lockObj in case a cycle has formed
                                // in the meantime.
                                lock (_lockObj)
                                    ThrowIfDeadlocked(threadState, deadlockDetectorOptions);
                                if (leftTimeoutMilliseconds != Timeout.Infinite)
                                    leftTimeoutMilliseconds -= monitorTryEnterTimeoutMilliseconds;
                            } while (leftTimeoutMilliseconds > 0 || leftTimeoutMilliseconds == Timeout.Infinite);
                        }
                    }
                    finally
                    {
                        // Runs even when ThrowIfDeadlocked throws, so the thread never stays
                        // recorded as waiting and the waiting count falls back. Both states are
                        // null only when setup failed before they were looked up.
                        lock (_lockObj)
                            if (csState != null && threadState != null)
                            {
                                if (threadState.WaitingForCS != null)
                                    threadState.WaitingForCS.DecrementWaitingThreads();
                                threadState.ClearWaitingForCS();
                                // Ownership is recorded only on success, with the stack captured
                                // at the call.
                                if (entered)
                                    csState.SetOwnerThread(threadState, stackTrace);
                            }
                    }
                    return entered;
                }
                else
                    return Monitor.TryEnter(csObject, millisecondsTimeout);
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.TryEnter(3)", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
            return false;
        }

        /// <summary>
        /// Releases in the reverse order of TryEnter: prediction pops its record first, then
        /// detection checks ownership and clears it before releasing the Monitor.
        /// </summary>
        public static void Exit(object csObject, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            try
            {
                if (csObject == null)
                    throw new UserException(new ArgumentNullException("csObject"));

                if (deadlockDetectorOptions.DeadlockPredictionEnabled)
                    try
                    {
                        CurrentThreadExitingCS(csObject);
                    }
                    catch (UserException ex)
                    {
                        Logger.ConsoleWriteLine(ex.Message + "\r\n" + ex.StackTrace);
                    }

                if (deadlockDetectorOptions.DeadlockDetectionEnabled)
                    lock (_lockObj)
                    {
                        CSState csState;
                        // An unknown lock, or one owned by another thread, raises a
                        // SynchronizationLockException inside a UserException.
                        if (!_csStates.TryGetValue(csObject, out csState))
                            throw new UserException(new SynchronizationLockException(string.Format(CultureInfo.InvariantCulture,  
                                "{0} attempted to exit a critical section controlled by an unknown {1}",
                                PrettyPrinter.ToPrettyString(Thread.CurrentThread), PrettyPrinter.ToPrettyString(csObject))));
                        if (csState.OwnerThread.ThreadObject != Thread.CurrentThread)
                            throw new UserException(new SynchronizationLockException(string.Format(CultureInfo.InvariantCulture,  
                                "{0} attempted to exit a critical section controlled by {1}. {2} is currently inside that critical section.",
                                PrettyPrinter.ToPrettyString(Thread.CurrentThread), PrettyPrinter.ToPrettyString(csState.CSObject), PrettyPrinter.ToPrettyString(csState.OwnerThread.ThreadObject))));
                        // Clearing ownership and Monitor.Exit both happen under _lockObj, so a
                        // thread that gets the Monitor next cannot record itself as owner in its
                        // finally block until this release is fully booked.
                        if (csState.ClearOwnerThread())
                            _csStates.Remove(csObject);
                        Monitor.Exit(csObject);
                    }
                else
                    Monitor.Exit(csObject);
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.Exit", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
        }

        /// <summary>
        /// First half of the split protocol for callers that take the lock themselves: registers
        /// the wait and always runs the cycle check, whatever DeadlockDetectionEnabled and
        /// DeadlockDetectionOptimized say. The returned state carries the CSState and ThreadState
        /// on to AfterCSEnter, BeforeCSExit and AfterCS; after a logged failure a
        /// default-constructed state is returned.
        /// </summary>
        public static CSNestingLevelState BeforeCSEnter(object csObject, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            try
            {
                if (csObject == null)
                    throw new UserException(new ArgumentNullException("csObject"));

                string stackTrace = (new StackTrace(SKIP_FRAMES, true)).ToString();

                if (deadlockDetectorOptions.DeadlockPredictionEnabled)
                    try
                    {
                        CurrentThreadEnteringCS(csObject, stackTrace);
                    }
                    catch (UserException ex)
                    {
                        Logger.ConsoleWriteLine(ex.Message + "\r\n" + ex.StackTrace);
                    }
                
                lock (_lockObj)
                {
                    CSState csState;
                    if (!_csStates.TryGetValue(csObject, out csState))
                        _csStates[csObject] = csState = new CSState(csObject);
                    ThreadState threadState;
                    if (!_threadStates.TryGetValue(Thread.CurrentThread, out threadState))
                        _threadStates[Thread.CurrentThread] = threadState = new ThreadState(Thread.CurrentThread);
                    if (csState.OwnerThread != threadState)
                    {
                        threadState.SetWaitingForCS(csState, stackTrace);
                        csState.IncrementWaitingThreads();
                        ThrowIfDeadlocked(threadState, deadlockDetectorOptions);
                    }
                    return new CSNestingLevelState(csState, threadState);
                }
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.BeforeCSEnter", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
            return new CSNestingLevelState();
        }

        /// <summary>
        /// Called once the caller holds the lock; it turns the recorded wait into ownership. A
        /// state whose CSState or ThreadState is missing is logged as a failure and leaves
        /// ownership unrecorded.
        /// </summary>
        public static void AfterCSEnter(CSNestingLevelState csNestingLevelState)
        {
            try
            {
                if (csNestingLevelState.CSState == null || csNestingLevelState.ThreadState == null)
                    throw new Exception("Uninitialized argument");
                lock (_lockObj)
                {
                    // Read before ClearWaitingForCS, so the stack captured in BeforeCSEnter
                    // becomes the acquisition trace.
                    string stackTrace = csNestingLevelState.ThreadState.WaitingStackTrace;
                    if (csNestingLevelState.ThreadState.WaitingForCS != null)
                        csNestingLevelState.ThreadState.WaitingForCS.DecrementWaitingThreads();
                    csNestingLevelState.ThreadState.ClearWaitingForCS();
                    csNestingLevelState.CSState.SetOwnerThread(csNestingLevelState.ThreadState, stackTrace);
                }
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.AfterCSEnter", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
        }

        /// <summary>
        /// Checks that the lock being released is the one that was entered and that no other thread
        /// owns it, clears ownership, and hands csObject back for the caller to release. It never
        /// calls Monitor.Exit itself; null comes back after a logged failure.
        /// </summary>
        public static object BeforeCSExit(object csObject, CSNestingLevelState csNestingLevelState, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            try
            {
                if (csNestingLevelState.CSState == null || csNestingLevelState.ThreadState == null)
                    throw new Exception("Uninitialized argument");

                if (deadlockDetectorOptions.DeadlockPredictionEnabled)
                    try
                    {
                        CurrentThreadExitingCS(csObject);
                    }
                    catch (UserException ex)
                    {
                        Logger.ConsoleWriteLine(ex.Message + "\r\n" + ex.StackTrace);
                    }
                
                lock (_lockObj)
                {
                    if (csObject != csNestingLevelState.CSState.CSObject)
                        throw new UserException(new SynchronizationLockException(string.Format(CultureInfo.InvariantCulture,  
                            "{0} attempted to exit a critical section by releasing {1}. It previously entered this critical section by locking {2}.",
                            PrettyPrinter.ToPrettyString(Thread.CurrentThread), PrettyPrinter.ToPrettyString(csObject), PrettyPrinter.ToPrettyString(csNestingLevelState.CSState.CSObject))));
                    if (csNestingLevelState.CSState.OwnerThread != null && csNestingLevelState.CSState.OwnerThread.ThreadObject != Thread.CurrentThread)
                        throw new UserException(new SynchronizationLockException(string.Format(CultureInfo.InvariantCulture,  
                            "{0} attempted to exit critical section by releasing {1}. {2} is currently inside that critical section.",
                            PrettyPrinter.ToPrettyString(Thread.CurrentThread), PrettyPrinter.ToPrettyString(csNestingLevelState.CSState.CSObject), PrettyPrinter.ToPrettyString(csNestingLevelState.CSState.OwnerThread.ThreadObject))));
                    if (csNestingLevelState.CSState.ClearOwnerThread())
                        _csStates.Remove(csNestingLevelState.CSState.CSObject);
                }
                return csObject;
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.BeforeCSExit", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
            return null;
        }

        /// <summary>
        /// Clears any wait left over when a lock was never entered, for example after a deadlock
        /// exception from BeforeCSEnter. Without a ThreadState in the nesting state, the current
        /// thread's state is looked up, and a thread never seen before is logged as a failure.
        /// </summary>
        public static void AfterCS(CSNestingLevelState csNestingLevelState)
        {
            try
            {
                lock (_lockObj)
                {
                    if (csNestingLevelState.ThreadState == null)
                    {
                        ThreadState threadState;
                        if (_threadStates.TryGetValue(Thread.CurrentThread, out threadState))
                        {
                            if (threadState.WaitingForCS != null)
                                threadState.WaitingForCS.DecrementWaitingThreads();
                            threadState.ClearWaitingForCS();
                        }
                        else
                            throw new Exception("Current thread was not found among encountered threads");
                    }
                    else
                    {
                        if (csNestingLevelState.ThreadState.WaitingForCS != null)
                            csNestingLevelState.ThreadState.WaitingForCS.DecrementWaitingThreads();
                        csNestingLevelState.ThreadState.ClearWaitingForCS();
                    }
                }
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.AfterCS", ex, _csStates, _threadStates);
                Logger.ConsoleWriteLine("Afterburner Deadlock Detection or Deadlock Prediction feature runtime failure");
            }
        }

        /// <summary>
        /// Runs under the _threadCSUsageTraces lock and returns at once after the first call, so
        /// the report folder, reporter argument and exit handler are set up once per AppDomain.
        /// </summary>
        private static void SetupDeadlockPredictionReporting()
        {
            if (_reportDirPath != null)
                return;

            // The folder name carries the local start time, so separate runs do not share a
            // folder.
            _reportDirPath = Path.Combine(Logger.RuntimeDirPath, "Deadlock_Prediction_" + DateTime.Now.ToString("MM-dd-yyyy_HH-mm-ss"));
            ReporterStarter.AddFeatureArguments("-DEADLOCK=\"" + _reportDirPath + "\"");
            // The default AppDomain gets ProcessExit and other domains get DomainUnload, since the
            // default domain is not unloaded on its own.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
                AppDomain.CurrentDomain.ProcessExit += CurrentDomain_DomainUnload;
            else
                AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Follows the chain from the start thread to the owner of the lock it waits for, then to
        /// the owner of the lock that thread waits for, and so on; it must run under _lockObj with
        /// startingThread.WaitingForCS set. The walk stops at a thread that waits for nothing, at
        /// an unowned lock, or at a thread already marked deadlocked. Reaching startingThread again
        /// marks every thread on the cycle and throws. Example: A owns L1 and waits for L2, while B
        /// owns L2 and waits for L1; from A the walk goes to B, then back to A.
        /// </summary>
        private static void ThrowIfDeadlocked(ThreadState startingThread, DeadlockDetectorOptions deadlockDetectorOptions)
        {
            // Only optimized mode tracks visited threads, ending the walk when it meets a cycle
            // that does not pass through startingThread.
            HashSet<ThreadState> visitedThreadStates = null;
            if (deadlockDetectorOptions.DeadlockDetectionOptimized)
                visitedThreadStates = new HashSet<ThreadState>();
            
            ThreadState threadState = startingThread.WaitingForCS.OwnerThread;
            while (threadState != null && !threadState.IsDeadlocked)
            {
                threadState = threadState.WaitingForCS != null ? threadState.WaitingForCS.OwnerThread : null;
                if (threadState == startingThread)
                {
                    startingThread.MarkAsDeadlocked();

                    // The message is built by walking the cycle a second time, naming each thread,
                    // its waiting stack, the lock it waits for and where that lock was acquired.
                    StringBuilder message = new StringBuilder(string.Format(CultureInfo.InvariantCulture,
                        "{0} completed a deadlock cycle by waiting\r\n\r\n{1}\r\nfor critical section {2} which was acquired\r\n\r\n{3}\r\n",
                            PrettyPrinter.ToPrettyString(startingThread.ThreadObject), startingThread.WaitingStackTrace,
                            PrettyPrinter.ToPrettyString(startingThread.WaitingForCS.CSObject), startingThread.WaitingForCS.AcquisitionStackTrace));
                    threadState = startingThread.WaitingForCS.OwnerThread;
                    while (threadState != startingThread)
                    {
                        // Marking makes later walks that reach these threads stop instead of
                        // reporting the same cycle again.
                        threadState.MarkAsDeadlocked();
                        message.Append(string.Format(CultureInfo.InvariantCulture, 
                            "by {0} which, in turn, waits\r\n\r\n{1}\r\nfor critical section {2} which was acquired\r\n\r\n{3}\r\n",
                                PrettyPrinter.ToPrettyString(threadState.ThreadObject), threadState.WaitingStackTrace,
                                PrettyPrinter.ToPrettyString(threadState.WaitingForCS.CSObject), threadState.WaitingForCS.AcquisitionStackTrace));
                        threadState = threadState.WaitingForCS.OwnerThread;
                    }
                    message.Append(string.Format(CultureInfo.InvariantCulture,
                        "by {0} which completes the cycle.\r\n", PrettyPrinter.ToPrettyString(startingThread.ThreadObject)));
                    throw new UserException(new DeadlockException(message.ToString()));
                }
                if (deadlockDetectorOptions.DeadlockDetectionOptimized && visitedThreadStates != null && threadState != null)
                {
                    if (visitedThreadStates.Contains(threadState))
                        break;
                    visitedThreadStates.Add(threadState);
                }
            }
        }
        
        /// <summary>
        /// A thread's first entry creates its trace, registers it for the unload report and sets up
        /// reporting; later entries only touch the thread-static trace.
        /// </summary>
        private static void CurrentThreadEnteringCS(object csObject, string stackTrace)
        {
            if (_threadCSUsageTrace == null)
            {
                lock (_threadCSUsageTraces)
                {
                    SetupDeadlockPredictionReporting();
                    _threadCSUsageTraces[Thread.CurrentThread.ManagedThreadId] = 
                        _threadCSUsageTrace = new ThreadCSUsageTrace(Thread.CurrentThread);
                }
            }
            _threadCSUsageTrace.EnteringCS(csObject, stackTrace);
        }

        private static void CurrentThreadExitingCS(object csObject)
        {
            // A thread with no trace has no recorded entries, so the exit is flagged as a
            // UserException, which the callers print.
            if (_threadCSUsageTrace == null)
                throw new UserException(new SynchronizationLockException(string.Format(CultureInfo.InvariantCulture,  
                    "{0} that never entered any critical sections is exiting critical section controlled by {1}",
                        PrettyPrinter.ToPrettyString(Thread.CurrentThread), PrettyPrinter.ToPrettyString(csObject))));
                        
            _threadCSUsageTrace.ExitingCS(csObject);
        }
        
        /// <summary>
        /// Snapshots the traces under their lock, then writes one file per AppDomain named
        /// id[friendly name].dat. The file holds the domain text followed by the trace array, so a
        /// reader must deserialize them in that order. Other failures are logged rather than thrown
        /// out of the exit event.
        /// </summary>
        private static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            try
            {
                ThreadCSUsageTrace[] threadCSUsageTraces;
                lock (_threadCSUsageTraces)
                {
                    threadCSUsageTraces = new ThreadCSUsageTrace[_threadCSUsageTraces.Count];
                    _threadCSUsageTraces.Values.CopyTo(threadCSUsageTraces, 0);                    
                }
                
                string appDomainInfo = AppDomain.CurrentDomain.Id + "[" + AppDomain.CurrentDomain.FriendlyName + "]";
                string appDomainReportPath = Path.Combine(_reportDirPath, appDomainInfo + ".dat");
                // CreateDirectory does nothing when the folder already exists, so several
                // AppDomains can write into the same folder.
                Directory.CreateDirectory(_reportDirPath);
                using (FileStream appDomainReportFile = new FileStream(appDomainReportPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(appDomainReportFile, appDomainInfo);
                    formatter.Serialize(appDomainReportFile, threadCSUsageTraces);
                }
            }
            catch (UserException ex)
            {
                ex.Throw();
            }
            catch (Exception ex)
            {
                Logger.LogException("Failure in DeadlockDetector.CurrentDomain_DomainUnload", ex);
                Logger.ConsoleWriteLine("Afterburner Deadlock Prediction feature runtime failure");
            }
        }
    }
}
