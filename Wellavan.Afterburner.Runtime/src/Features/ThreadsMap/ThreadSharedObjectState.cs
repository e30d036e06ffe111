/*
 * Shared-object state for a Thread, named after the thread. It adds the ThreadTouch flag when
 * asked about the thread it stands for, and it builds its surrogate key through a ThreadState
 * helper.
 */
using System;

using System.Threading;


namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    [Serializable]
    public class ThreadSharedObjectState : SharedObjectState
    {
        public ThreadSharedObjectState(Thread thread)
            : base(thread, thread.Name)
        {
        }

        public ThreadSharedObjectState(ThreadSharedObjectState threadSharedObjectState)
            :
            base(threadSharedObjectState)
        {
        }

        public override SharedObjectState Clone()
        {
            return new ThreadSharedObjectState(this);
        }

        public override ThreadOperations GetThreadOperations(object threadStateKey, String classStateKey)
        {
            // The comparison has an object operand, so it is by reference: ThreadTouch is set only
            // when the thread key is the same object as this state's Key.
            Operation operations =
                (threadStateKey == Key) ? Operation.ThreadTouch : Operation.None;
            ThreadOperations threadOperations = base.GetThreadOperations(threadStateKey, classStateKey);
            // With no base result, a new record is started; the "" context is ignored by
            // ThreadOperations.Add, so only the flag changes either way.
            if (threadOperations == null)
                threadOperations = new ThreadOperations(threadStateKey, classStateKey, operations, "");
            else
                threadOperations.Add(operations, "");
            return threadOperations;
        }

        protected override String getSurrogateSharedObject()
        {
            return ThreadState.getSurrogateThreadObject(SharedObject);
        }
    }
}
