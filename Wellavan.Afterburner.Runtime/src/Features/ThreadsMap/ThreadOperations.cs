/*
 * Accumulates, for one thread key and one class key, the union of Operation flags and the set of
 * non-empty context strings reported for them.
 */
using System;
using System.Collections.Generic;

using Wellavan.Afterburner.Common;


namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    [Serializable]
    public class ThreadOperations
    {
        /// <summary>
        /// Delegates to the set overload of Add, so a null or empty set still records the flags.
        /// </summary>
        public ThreadOperations(object threadStateKey, String classStateKey, Operation operations, HashSet<String> contextStrings)
        {
            ThreadStateKey = threadStateKey;
            ClassStateKey = classStateKey;
            Add(operations, contextStrings);
        }

        public ThreadOperations(object threadStateKey, String classStateKey, Operation operations, String contextString)
        {
            ThreadStateKey = threadStateKey;
            ClassStateKey = classStateKey;
            Add(operations, contextString);
        }

        public object ThreadStateKey { get; private set; }
        public String ClassStateKey { get; private set; }
        public Operation Operations { get; private set; }
        public HashSet<String> ContextStrings { get; private set; }
        
        public void Add(Operation operations, HashSet<String> contextStrings)
        {
            // A null or empty set still adds the flags, even though no context is stored.
            if (contextStrings == null || contextStrings.Count == 0)
                Add(operations, (String)null);
            else
                foreach (String contextString in contextStrings)
                    Add(operations, contextString);
        }

        /// <summary>
        /// ORs the flags in, skips null or "" contexts, and creates the set lazily, so
        /// ContextStrings stays null until the first real context arrives. Example: Add(None, "a")
        /// then Add(ThreadTouch, "") leaves ThreadTouch and {"a"}.
        /// </summary>
        public void Add(Operation operations, String contextString)
        {
            Operations |= operations;
            if (contextString == null || contextString == "")
                return;
            if (ContextStrings == null)
                ContextStrings = new HashSet<String>();
            ContextStrings.Add(contextString);
        }
    }
}
