/*
 * Routes instrumentation calls to a ThreadState that each thread creates lazily and registers in
 * one shared list. On process exit it copies that list and binary-serializes the app domain name
 * and the thread states to a per-domain file under the runtime directory's Threads_Map folder. The
 * static constructor schedules the reporter and hooks ProcessExit before any call is routed.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Threading;


namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    internal static class ThreadsMapTracer
    {
        /// <summary>
        /// Holds every ThreadState created in this domain; it is locked on itself whenever it is
        /// changed or copied.
        /// </summary>
        static readonly List<ThreadState> _threadStates;
        /// <summary>
        /// One per thread and null on each new thread, since a thread-static field takes no
        /// initializer value there.
        /// </summary>
        [ThreadStatic]
        static ThreadState _threadState;

        static ThreadsMapTracer()
        {
            _threadStates = new List<ThreadState>();
            ReporterStarter.Schedule();
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        public static void EnterMethod(String classNamespaceAndNestedName, String methodName)
        {
            GetCurrentThreadState().EnterMethod(classNamespaceAndNestedName, methodName);
        }

        public static void ExitMethod(String classNamespaceAndNestedName, String methodName)
        {
            GetCurrentThreadState().ExitMethod(classNamespaceAndNestedName, methodName);
        }

        public static void TouchSharedObject(object sharedObject, Operation operation, AfterburnerEntryContext afterburnerEntryContext)
        {
            GetCurrentThreadState().TouchSharedObject(sharedObject, operation, afterburnerEntryContext);
        }

        static ThreadState GetCurrentThreadState()
        {

            // Only creation takes the lock; after that each thread reads its own field without
            // locking.
            if (_threadState == null)
            {
                Monitor.Enter(_threadStates);
                try
                {
                    _threadState = new ThreadState();
                    _threadStates.Add(_threadState);
                }
                finally
                {
                    Monitor.Exit(_threadStates);
                }
            }
            return _threadState;
        }

        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            try
            {
                ThreadState[] threadStates;

                Monitor.Enter(_threadStates);
                try
                {
                    // Copying under the lock keeps threads that start during exit from changing
                    // the list while it is serialized.
                    threadStates = new ThreadState[_threadStates.Count];
                    _threadStates.CopyTo(threadStates);
                }
                finally
                {
                    Monitor.Exit(_threadStates);
                }

                String mapDirPath = Path.Combine(RunTimeLogger.RuntimeDirPath, "Threads_Map");
                Directory.CreateDirectory(mapDirPath);

                // FileMode.Create overwrites an existing file of this name.
                String mapFilePath = Path.Combine(mapDirPath, Utils.GetAppDomainFileName() + ".dat");
                using (FileStream mapStream = new FileStream(
                        mapFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    // The name is written before the array, so a reader must read the two values
                    // in the same order.
                    binaryFormatter.Serialize(mapStream, Utils.GetAppDomainName());
                    binaryFormatter.Serialize(mapStream, threadStates);
                }
            }
            catch (UserException uex)
            {
                // A UserException is passed back out through its Rethrow method, while any other
                // exception is only logged.
                uex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadsMap.CurrentDomain_ProcessExit", true);
            }
        }
    }
}
