/*
 * Stands for several equivalent thread objects of one class as a single global entry. The base
 * copy takes the first member's state, the constructor marks the group as global, and it records
 * every member's Key in a set. GetThreadOperations takes the stored entry, if any, and adds the
 * ThreadTouch flag when the requested thread key is in that set.
 */
using System;
using System.Collections.Generic;

using Wellavan.Afterburner.Common;


namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    public class ThreadSharedObjectGroupState : ThreadSharedObjectState
    {
        [NonSerialized]
        HashSet<object> targetThreadKeys;

        /// <summary>
        /// The casts throw InvalidCastException unless the first member, and every member, is a
        /// ThreadSharedObjectState.
        /// </summary>
        public ThreadSharedObjectGroupState(IList<SharedObjectState> threadSharedObjectStates)
            : base((ThreadSharedObjectState)threadSharedObjectStates[0])
        {
            globalSharedObjectState = this;
            // Every member's Key is kept, so a thread can be matched to any member, not only to
            // the first one.
            targetThreadKeys = new HashSet<object>();
            foreach (ThreadSharedObjectState threadSharedObjectState in threadSharedObjectStates)
                targetThreadKeys.Add(threadSharedObjectState.Key);
        }

        /// <summary>
        /// The copy shares the key set with its source, not a separate set.
        /// </summary>
        public ThreadSharedObjectGroupState(ThreadSharedObjectGroupState threadSharedObjectGroupState)
            :
            base(threadSharedObjectGroupState)
        {
            targetThreadKeys = threadSharedObjectGroupState.targetThreadKeys;
        }

        public override SharedObjectState Clone()
        {
            return new ThreadSharedObjectGroupState(this);
        }

        public override ThreadOperations GetThreadOperations(object threadStateKey, string classStateKey)
        {
            // Matches against every member's key, not only the first one's.
            Operation operations =
                targetThreadKeys.Contains(threadStateKey) ? Operation.ThreadTouch : Operation.None;
            ThreadOperations threadOperations = base.GetThreadOperations(threadStateKey, classStateKey);
            // With no stored entry, a new entry that is not stored is returned, holding
            // ThreadTouch or None. So this method never returns null. With a stored entry, the
            // flag is ORed into that entry in place. The empty context adds no context string.
            if (threadOperations == null)
                threadOperations = new ThreadOperations(threadStateKey, classStateKey, operations, "");
            else
                threadOperations.Add(operations, "");
            return threadOperations;
        }

        protected override void CopyTo(SharedObjectState sharedObjectState)
        {
            base.CopyTo(sharedObjectState);
            // The as-cast gives null for a target of any other type, and the assignment then
            // throws. Only Clone, which creates this type, calls it.
            ThreadSharedObjectGroupState threadSharedObjectGroupState = sharedObjectState as ThreadSharedObjectGroupState;
            threadSharedObjectGroupState.targetThreadKeys = targetThreadKeys;
        }
    }
}
