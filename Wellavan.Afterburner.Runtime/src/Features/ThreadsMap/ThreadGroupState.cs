/*
 * Presents a list of thread states as one, taking its base state from the first entry, so the list
 * must not be empty; Clone rebuilds the group from the same list.
 */
using System.Collections.Generic;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    public class ThreadGroupState: ThreadState
    {
        public ThreadGroupState(IList<ThreadState> threadStates)
            :
            base(threadStates[0])
        {
            ThreadStates = threadStates;
        }

        public IList<ThreadState> ThreadStates { get; private set; }

        public override ThreadState Clone()
        {
            return new ThreadGroupState(ThreadStates);
        }
    }
}
