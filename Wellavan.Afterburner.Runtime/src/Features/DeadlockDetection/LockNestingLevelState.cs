/*
 * Holds the stack trace for one lock nesting level, the sync primitive and thread states linked to
 * it, and an acquired flag that can only change from false to true.
 */
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    public class LockNestingLevelState
    {
        internal readonly string StackTrace;

        internal LockNestingLevelState(string stackTrace)
        {
            StackTrace = stackTrace;
        }

        internal SyncPrimitiveState.ISyncPrimitiveState SyncPrimitiveState { get; set; }
        internal ThreadState ThreadState { get; set; }

        internal void MarkAcquired()
        {
            IsAcquired = true;
        }

        internal bool IsAcquired { get; private set; }
    }
}
