/*
 * Records, per thread, which synchronization primitives are acquired and released, and dumps every
 * thread's record to a file when the process exits. Each thread lazily gets its own
 * ThreadSyncPrimitiveUsageTrace, held in a thread-static field and also added to a shared list
 * under a lock. The public Acquire/Release methods route calls to the current thread's trace. The
 * static constructor schedules the reporter and hooks ProcessExit. The exit handler snapshots the
 * shared list and binary-serializes the app domain name, followed by the trace array, into one
 * .dat file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockPrediction
{
    static internal class DeadlockPredictionTracer
    {
        /// <summary>
        /// Each thread sees its own value, so the null check in
        /// GetCurrentThreadSyncPrimitiveUsageTrace needs no lock for this field.
        /// </summary>
        [ThreadStatic]
        private static ThreadSyncPrimitiveUsageTrace _threadSyncPrimitiveUsageTrace;

        /// <summary>
        /// Registry of every thread's trace, kept so the exit handler can reach traces of threads
        /// it does not run on. Guard it by locking the list itself.
        /// </summary>
        private static readonly List<ThreadSyncPrimitiveUsageTrace> _threadSyncPrimitiveUsageTraces = new List<ThreadSyncPrimitiveUsageTrace>();

        public static void AcquireSyncPrimitive(object syncPrimitiveObject, string stackTrace)
        {
            GetCurrentThreadSyncPrimitiveUsageTrace().AcquiringSyncPrimitives(new[] { syncPrimitiveObject }, stackTrace);
        }

        /// <summary>
        /// With several wait handles, only Mutex instances are recorded. For wait-all, every Mutex
        /// in the array is recorded. For wait-any, only the acquired element is recorded, and only
        /// if it is a Mutex. For example, WaitAll on [mutex m, event e] records [m], while WaitAny
        /// returning index 1 on the same array records nothing. Arrays of length 0 or 1 are passed
        /// through unfiltered.
        /// </summary>
        public static void AcquireSyncPrimitives(bool isWaitingForAll, object[] syncPrimitiveObjects, int acquiredSyncPrimitiveIndex, string stackTrace)
        {
            if (syncPrimitiveObjects.Length > 1)
            {
                List<Mutex> syncPrimitiveMutexObjects = null;

                if (isWaitingForAll)
                {
                    syncPrimitiveMutexObjects = new List<Mutex>(syncPrimitiveObjects.Length);

                    foreach (object syncPrimitiveObject in syncPrimitiveObjects)
                    {
                        Mutex syncPrimitiveMutexObject = syncPrimitiveObject as Mutex;

                        if (syncPrimitiveMutexObject != null)
                        {
                            syncPrimitiveMutexObjects.Add(syncPrimitiveMutexObject);
                        }
                    }
                }
                else
                {
                    Mutex syncPrimitiveMutexObject = syncPrimitiveObjects[acquiredSyncPrimitiveIndex] as Mutex;

                    if (syncPrimitiveMutexObject != null)
                    {
                        syncPrimitiveMutexObjects = new List<Mutex>(1);
                        syncPrimitiveMutexObjects.Add(syncPrimitiveMutexObject);
                    }
                }

                // Stays null on the wait-any path when the acquired handle is not a Mutex, and
                // empty when a wait-all array holds no Mutex. In both cases no acquisition is
                // recorded.
                if ((syncPrimitiveMutexObjects != null) && (syncPrimitiveMutexObjects.Count > 0))
                {
                    GetCurrentThreadSyncPrimitiveUsageTrace().AcquiringSyncPrimitives(syncPrimitiveMutexObjects.ToArray(), stackTrace);
                }
            }
            else
            {
                GetCurrentThreadSyncPrimitiveUsageTrace().AcquiringSyncPrimitives(syncPrimitiveObjects, stackTrace);
            }
        }

        public static void ReleaseSyncPrimitive(object syncPrimitiveObject)
        {
            GetCurrentThreadSyncPrimitiveUsageTrace().ReleasingSyncPrimitive(syncPrimitiveObject);
        }

        /// <summary>
        /// Runs before the first use of any tracer method, so the exit handler is in place before
        /// any trace exists.
        /// </summary>
        static DeadlockPredictionTracer()
        {
            ReporterStarter.Schedule();
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
        }

        private static ThreadSyncPrimitiveUsageTrace GetCurrentThreadSyncPrimitiveUsageTrace()
        {
            if (_threadSyncPrimitiveUsageTrace == null)
            {
                // The lock protects only the shared list. Creation happens once per thread because
                // the thread-static field is non-null afterwards.
                lock (_threadSyncPrimitiveUsageTraces)
                {
                    _threadSyncPrimitiveUsageTrace = new ThreadSyncPrimitiveUsageTrace(Thread.CurrentThread);

                    _threadSyncPrimitiveUsageTraces.Add(_threadSyncPrimitiveUsageTrace);
                }
            }

            return _threadSyncPrimitiveUsageTrace;
        }

        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            try
            {
                ThreadSyncPrimitiveUsageTrace[] threadSyncPrimitiveUsageTraces;

                // Copying under the lock lets the file writing below run without blocking threads
                // that are still registering traces.
                lock (_threadSyncPrimitiveUsageTraces)
                {
                    threadSyncPrimitiveUsageTraces = new ThreadSyncPrimitiveUsageTrace[_threadSyncPrimitiveUsageTraces.Count];

                    _threadSyncPrimitiveUsageTraces.CopyTo(threadSyncPrimitiveUsageTraces);
                }

                String deadlockPredictionDirPath = Path.Combine(RunTimeLogger.RuntimeDirPath, "Deadlock_Prediction");

                Directory.CreateDirectory(deadlockPredictionDirPath);

                // Output goes to RuntimeDirPath/Deadlock_Prediction/<app domain file name>.dat.
                // FileMode.Create replaces an earlier file of that name.
                String defectDataFilePath = Path.Combine(deadlockPredictionDirPath, Utils.GetAppDomainFileName() + ".dat");

                // save it as a defect data file
                using (FileStream fileStream = new FileStream(defectDataFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();

                    // A reader must deserialize in the same order: first the name string, then the
                    // trace array.
                    binaryFormatter.Serialize(fileStream, Utils.GetAppDomainName());
                    binaryFormatter.Serialize(fileStream, threadSyncPrimitiveUsageTraces);
                }
            }
            catch (UserException ue)
            {
                ue.Rethrow();
            }
            catch (Exception exc)
            {
                Utils.LogInternalException(exc, "DeadlockPredictionTracer.CurrentDomain_ProcessExit", true);
            }
        }
    }
}
