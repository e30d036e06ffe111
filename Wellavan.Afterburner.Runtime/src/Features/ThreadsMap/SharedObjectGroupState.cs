/*
 * Tracks one object touched from a class. While recording, it keeps the live object and the OR of
 * its operations, with their context strings. Before serialization it swaps the live object for a
 * surrogate string. After deserialization, every instance with the same surrogate Key resolves to
 * one global clone, which keeps one ThreadOperations per thread and class pair.
 * AddThreadOperations fills those entries, and GetThreadOperations, enumeration and IsEquivalent
 * read them. Recording methods throw once the deserialized flag is set, and the global-only
 * methods throw unless called on the instance that points to itself.
 */
using System;
using System.Collections.Generic;

using Wellavan.Afterburner.Common;


namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    /// <summary>
    /// Merges several equivalent global shared-object states of one class into one global group
    /// entry. Its Key is the first member's surrogate, because the base copy takes that member's
    /// identity. It answers GetThreadOperations by asking every member and joining their answers,
    /// not from its own table.
    /// </summary>
    public class SharedObjectGroupState : SharedObjectState
    {
        public SharedObjectGroupState(ClassState classState, IList<SharedObjectState> sharedObjectStates)
            : base(sharedObjectStates[0])
        {
            // The group counts as global from the moment it is built. The AddThreadOperations
            // calls below rely on this check.
            globalSharedObjectState = this;
            // This replaces the table reference that the base copy took from the first member, so
            // the adds below do not write into that member's entries.
            globalThreadOperations = new SortedDictionary<String, ThreadOperations>();
            SharedObjectStates = sharedObjectStates;
            // Entries for other classes are skipped. Enumerating a member reads its global table,
            // so each member must be a global instance.
            foreach (SharedObjectState sharedObject in SharedObjectStates)
                foreach (ThreadOperations threadOperations in sharedObject)
                    if (classState.Key == threadOperations.ClassStateKey)
                        AddThreadOperations(
                            threadOperations.ThreadStateKey, threadOperations.ClassStateKey,
                            threadOperations.Operations, threadOperations.ContextStrings);
        }

        /// <summary>
        /// The copy shares the member list. Through the base copy it also shares the per-thread
        /// table and the global link, which points at the source group.
        /// </summary>
        public SharedObjectGroupState(SharedObjectGroupState sharedObjectGroupState)
            :
            base(sharedObjectGroupState)
        {
            SharedObjectStates = sharedObjectGroupState.SharedObjectStates;
        }

        public override SharedObjectState Clone()
        {
            return new SharedObjectGroupState(this);
        }

        public IList<SharedObjectState> SharedObjectStates { get; private set; }

        /// <summary>
        /// Joins the per-member results. Returns null only when no member has operations for this
        /// thread and class.
        /// </summary>
        public override ThreadOperations GetThreadOperations(object threadStateKey, String classStateKey)
        {
            ThreadOperations threadOperations = null;
            // Example: if member A has Read for thread T1 and member B has Write for T1, the
            // result holds Read|Write. Each call builds a new object.
            foreach (SharedObjectState sharedObject in SharedObjectStates)
            {
                ThreadOperations otherThreadOperations = sharedObject.GetThreadOperations(threadStateKey, classStateKey);
                if (otherThreadOperations != null)
                {
                    if (threadOperations == null)
                        threadOperations = new ThreadOperations(threadStateKey, classStateKey,
                            otherThreadOperations.Operations, otherThreadOperations.ContextStrings);
                    else
                        threadOperations.Add(otherThreadOperations.Operations, otherThreadOperations.ContextStrings);
                }
            }
            return threadOperations;
        }
    }
}
