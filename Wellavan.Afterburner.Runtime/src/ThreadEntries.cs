/*
 * Wraps the thread operations that user code performs (constructing, starting, interrupting and
 * aborting a Thread), plus method entry and exit, so that each one is also reported to
 * ThreadsMapTracer. Every Thread wrapper makes the real Thread call first and then traces it with
 * the matching Operation and the caller's AfterburnerEntryContext. All methods share one error
 * pattern. A UserException is handed to its Rethrow, which decides what reaches the caller. Any
 * other exception is logged through Utils.LogInternalException with a source tag naming the
 * overload, and is not passed on.
 */
using System;
using System.Threading;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;

namespace Wellavan.Afterburner.Runtime
{
    public class ThreadEntries
    {
        /// <summary>
        /// The four ConstructThread overloads differ only in the delegate type and in whether a
        /// stack size is passed; each traces the new Thread as Operation.Construct before returning
        /// it.
        /// </summary>
        public static Thread ConstructThread(ParameterizedThreadStart threadStart, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                // If the Thread constructor itself throws, for example ArgumentNullException on a
                // null delegate, the exception lands in the general catch below rather than
                // reaching the caller.
                var thread = new Thread(threadStart);
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Construct, afterburnerEntryContext);
                return thread;
            }
            catch (UserException ex)
            {
                // Rethrow always ends by throwing either this exception or its inner one,
                // depending on the calling frame, so control never falls through from here to the
                // return below.
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                // The number at the end of the source string tells the four overloads apart in the
                // log; after logging, the exception is dropped.
                Utils.LogInternalException(ex, "ThreadEntries.ConstructThread(1)");
            }

            // Reached only after an internal exception was logged, so the caller receives null
            // instead of a thread.
            return null;
        }

        public static Thread ConstructThread(ParameterizedThreadStart threadStart, int stackSize, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                var thread = new Thread(threadStart, stackSize);
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Construct, afterburnerEntryContext);
                return thread;
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.ConstructThread(2)");
            }

            return null;
        }

        public static Thread ConstructThread(ThreadStart threadStart, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                var thread = new Thread(threadStart);
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Construct, afterburnerEntryContext);
                return thread;
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.ConstructThread(3)");
            }

            return null;
        }

        public static Thread ConstructThread(ThreadStart threadStart, int stackSize, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                var thread = new Thread(threadStart, stackSize);
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Construct, afterburnerEntryContext);
                return thread;
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.ConstructThread(4)");
            }

            return null;
        }

        public static void StartThread(Thread thread, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                // Start runs before tracing, so Operation.Start is recorded only if the thread
                // actually started; if Start throws, nothing is traced.
                thread.Start();
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Start, afterburnerEntryContext);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.StartThread(1)");
            }
        }

        public static void StartThread(Thread thread, object obj, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                thread.Start(obj);
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Start, afterburnerEntryContext);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.StartThread(2)");
            }
        }

        public static void InterruptThread(Thread thread, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                thread.Interrupt();
                // Traced after Interrupt returns, so an Interrupt call that throws is never
                // recorded as Operation.Interrupt.
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Interrupt, afterburnerEntryContext);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.InterruptThread");
            }
        }

        public static void AbortThread(Thread thread, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                // Tracing follows Abort, so it is reached only when Abort returns to this method.
                thread.Abort();
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Abort, afterburnerEntryContext);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.AbortThread(1)");
            }
        }

        public static void AbortThread(Thread thread, object obj, AfterburnerEntryContext afterburnerEntryContext)
        {
            try
            {
                thread.Abort(obj);
                ThreadsMapTracer.TouchSharedObject(thread, Operation.Abort, afterburnerEntryContext);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.AbortThread(2)");
            }
        }

        public static void EnterMethod(string classNamespaceAndNestedName, string methodName)
        {
            try
            {
                // Method entry and exit carry no Thread object; both name strings are forwarded
                // unchanged to the tracer.
                ThreadsMapTracer.EnterMethod(classNamespaceAndNestedName, methodName);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.EnterMethod");
            }
        }

        public static void ExitMethod(string classNamespaceAndNestedName, string methodName)
        {
            try
            {
                ThreadsMapTracer.ExitMethod(classNamespaceAndNestedName, methodName);
            }
            catch (UserException ex)
            {
                ex.Rethrow();
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ThreadEntries.ExitMethod");
            }
        }
    }
}
