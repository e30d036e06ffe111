/*
 * Immutable pairing of one CSState with one ThreadState, both readable only inside this assembly
 * and set once by the constructor.
 */
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    public struct CSNestingLevelState
    {
        internal readonly CSState CSState;
        internal readonly ThreadState ThreadState;

        internal CSNestingLevelState(CSState csState, ThreadState threadState)
        {
            CSState = csState;
            ThreadState = threadState;
        }
    }
}
