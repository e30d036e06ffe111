/*
 * Lists twelve operation kinds, including locking, waiting, signaling, joining, interrupting and
 * queuing work items.
 */
namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    internal enum SPOperation
    {
        ExclusiveLock,
        ReadLock,
        WriteLock,
        Wait,
        Signal,
        Set,
        Reset,
        Interlocked,
        Join,
        Interrupt,
        Abort,
        QueueItem
    }
}
