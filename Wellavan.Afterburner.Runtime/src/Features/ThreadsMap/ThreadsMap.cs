/*
 * Keeps one ThreadState per thread and feeds it the thread constructions, method entries and
 * exits, and monitor releases reported through its static methods. It prints every ThreadState to
 * the console when the process or AppDomain ends. Each thread's state sits in a thread-static
 * field for lock-free access, and is also added under a lock to a shared list that the report
 * reads. A thread gets its state on its first ConstructThread or EnterClassMethod call. Every
 * entry point hands UserException to its Throw method; any other failure is logged rather than
 * passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    public class ThreadsMap
    {
        /// <summary>
        /// Guarded by locking on the list itself; entries are only added, so states of finished
        /// threads stay in the report.
        /// </summary>
        private static readonly List<ThreadState> _threadStates = new List<ThreadState>();

        /// <summary>
        /// Null on each thread until that thread first reaches ConstructThread or EnterClassMethod.
        /// </summary>
        [ThreadStatic] private static ThreadState _threadState;

        static ThreadsMap()
        {
            // Add code to the DomainUnload event to print the ThreadStates at process end
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                AppDomain.CurrentDomain.ProcessExit += CurrentDomain_DomainUnload;
            }
            else
            {
                AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
            }
        }

        public static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            try
            {
                ThreadState[] threadStates;
                // The copy is taken under the lock so threads registering during the report cannot
                // change the list while it is walked; formatting then runs outside the lock.
                lock (_threadStates)
                {
                    threadStates = new ThreadState[_threadStates.Count];
                    _threadStates.CopyTo(threadStates);
                }

                var reportBuilder = new StringBuilder(4096);
                string appDomainString = AppDomain.CurrentDomain.Id + "(" + AppDomain.CurrentDomain.FriendlyName + ")";
                reportBuilder.Append("------ Afterburner ThreadsMap feature report for " +
                                       "AppDomain=" + appDomainString + " start ------\r\n");
                foreach (ThreadState threadState in threadStates)
                {
                    reportBuilder.Append(threadState.ToString());
                    reportBuilder.Append("\r\n");
                }
                reportBuilder.Append("------ Afterburner ThreadsMap feature report for " +
                                       "AppDomain=" + appDomainString + " end ------\r\n");

                Console.Write(reportBuilder);
            }
            catch (UserException userException)
            {
                // UserException is not logged; it is handed to its own Throw method.
                userException.Throw();
            }
            catch (Exception exception)
            {
                Logger.LogException("Failure in ThreadsMap.CurrentDomain_DomainUnload", exception);
                Logger.ConsoleWriteLine("Afterburner ThreadsMap feature runtime failure");
            }
        }

        public static void ConstructThread(string className, string methodName)
        {
            try
            {
                if (_threadState == null)
                {
                    _threadState = new ThreadState(Thread.CurrentThread);
                    lock (_threadStates)
                    {
                        _threadStates.Add(_threadState);
                    }
                }

                _threadState.ConstructThread(className, methodName);
            }
            catch (UserException userException)
            {
                userException.Throw();
            }
            catch (Exception exception)
            {
                Logger.LogException("Failure in ThreadsMap.ConstructThread", exception);
                Logger.ConsoleWriteLine("Afterburner ThreadsMap feature runtime failure");
            }
        }

        public static void EnterClassMethod(string className, string methodName)
        {
            try
            {
                if (_threadState == null)
                {
                    _threadState = new ThreadState(Thread.CurrentThread);
                    lock (_threadStates)
                    {
                        _threadStates.Add(_threadState);
                    }
                }

                _threadState.EnterClassMethod(className, methodName);
            }
            catch (UserException userException)
            {
                userException.Throw();
            }
            catch (Exception exception)
            {
                Logger.LogException("Failure in ThreadsMap.EnterClassMethod", exception);
                Logger.ConsoleWriteLine("Afterburner ThreadsMap feature runtime failure");
            }
        }

        public static void ExitClassMethod(string className, string methodName)
        {
            try
            {
                // No state is created here: on a thread that never entered or constructed, the
                // field is null, and the resulting NullReferenceException is logged.
                _threadState.ExitClassMethod(className, methodName);
            }
            catch (UserException userException)
            {
                userException.Throw();
            }
            catch (Exception exception)
            {
                Logger.LogException("Failure in ThreadsMap.ExitClassMethod", exception);
                Logger.ConsoleWriteLine("Afterburner ThreadsMap feature runtime failure");
            }
        }

        public static void MonitorExit(object obj)
        {
            try
            {
                // The monitor is released before the exit is recorded. If Monitor.Exit throws, for
                // example because this thread does not own obj, the failure is logged and nothing
                // is recorded.
                Monitor.Exit(obj);
                _threadState.MonitorExit(obj);
            }
            catch (UserException userException)
            {
                userException.Throw();
            }
            catch (Exception exception)
            {
                Logger.LogException("Failure in ThreadsMap.MonitorExit", exception);
                Logger.ConsoleWriteLine("Afterburner ThreadsMap feature runtime failure");
            }
        }
    }
}
