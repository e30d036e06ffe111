/*
 * Lists twelve .NET threading types, from Monitor and the reader-writer locks through the wait
 * handles to Thread and ThreadPool.
 */
namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    internal enum SPType
    {
        Monitor,
        ReaderWriterLock,
        ReaderWriterLockSlim,
        WaitHandle,
        Mutex,
        Semaphore,
        EventWaitHandle,
        AutoResetEvent,
        ManualResetEvent,
        Interlocked,
        Thread,
        ThreadPool
    }
}
