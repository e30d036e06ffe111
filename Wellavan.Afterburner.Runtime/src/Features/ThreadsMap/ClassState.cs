/*
 * Records, per instrumented class, how often and how long it is visited and which shared objects
 * it touches, and becomes a read-only copy once deserialized. While recording, EnterClass pushes
 * the stack depth, ExitMethod pops it when a return matches that depth, and ExitClass adds the
 * elapsed time once no entry is left. OnSerializing folds states that share a surrogate key into
 * one. After deserialization, recording calls throw, and each instance resolves through a static
 * map to one canonical clone per Key, which gathers shared-object states across threads and can
 * group equivalent ones.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Wellavan.Afterburner.Runtime.Forest;


namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    [Serializable]
    public partial class ClassState : IForestNodeData<String, ClassState>, IEnumerable<SharedObjectState>
    {
        /// <summary>
        /// Read once when the type initializes and stamped on every instance built from a class
        /// name, so Key combines it with that name.
        /// </summary>
        [NonSerialized]
        static String commonAppDomainName = Utils.GetAppDomainName();
        String appDomainName;
        String namespaceAndNestedName;
        /// <summary>
        /// Counted on every EnterClass, nested entries included, while TimeSpent grows only across
        /// outermost visits.
        /// </summary>
        int visitsCount;
        TimeSpan timeSpent;
        public bool isHidden {get; set;}
        /// <summary>
        /// Start of the outermost visit, written by EnterClass when the first depth is pushed and
        /// read by ExitClass.
        /// </summary>
        [NonSerialized]
        DateTime lastVisitTimeStamp;
        /// <summary>
        /// While recording, this is keyed by the live shared object through its own equality;
        /// OnSerializing swaps it for a map keyed by surrogate keys.
        /// </summary>
        IDictionary<object, SharedObjectState> touchedSharedObjectStates = new Dictionary<object, SharedObjectState>();
        /// <summary>
        /// Not serialized, so a deserialized instance has none; every method that uses it throws
        /// first on such an instance.
        /// </summary>
        [NonSerialized]
        readonly Stack<int> entryStackDepths = new Stack<int>();
        /// <summary>
        /// Makes OnSerializing merge only once; later calls just return Key.
        /// </summary>
        [NonSerialized]
        bool serialized;
        /// <summary>
        /// Set by OnDeserialized and copied by CopyTo; it switches the instance from the recording
        /// members to the global, aggregating ones.
        /// </summary>
        [NonSerialized]
        bool deserialized;

        public ClassState(String classNamespaceAndNestedName)
        {
            AppDomainName = commonAppDomainName;
            NamespaceAndNestedName = classNamespaceAndNestedName;
            TimeSpent = new TimeSpan(0);
        }

        /// <summary>
        /// Goes through CopyTo, which throws unless the source is deserialized, so only
        /// deserialized states can be copied; the field initializers still give the copy an empty
        /// local map and stack.
        /// </summary>
        public ClassState(ClassState classState)
        {
            classState.CopyTo(this);
        }

        public virtual ClassState Clone()
        {
            return new ClassState(this);
        }

        public String AppDomainName 
        {
            get { return appDomainName; }
            private set { appDomainName = value; }
        }
        
        public String NamespaceAndNestedName
        {
            get { return namespaceAndNestedName; }
            private set { namespaceAndNestedName = value; }
        }

        public int VisitsCount
        {
            get { return visitsCount; }
            private set { visitsCount = value; }
        }

        public TimeSpan TimeSpent
        {
            get { return timeSpent; }
            private set { timeSpent = value; }
        }

        public void EnterClass(int currentStackDepth)
        {
            if (deserialized)
                throw new Exception("ClassState.EnterClass cannot be called on a deserialized object");
            // Stores the stack depth on entry, so ExitMethod can tell which method return leaves
            // this class. Nested re-entry pushes again, one entry per level; the time is taken at
            // the outermost entry only.
            entryStackDepths.Push(currentStackDepth);
            // Example: entries at depths 3 and then 5 give VisitsCount 2, but only the first one
            // sets the timestamp.
            VisitsCount++;
            if (entryStackDepths.Count == 1)
                lastVisitTimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Only ExitMethod pops, so this must follow the ExitMethod call that returned true for the
        /// outermost entry.
        /// </summary>
        public void ExitClass()
        {
            if (deserialized)
                throw new Exception("ClassState.ExitClass cannot be called on a deserialized object");
            // Adds the time since the outermost EnterClass once its exit has popped the last
            // entry, so a nested visit is not counted twice.
            if (entryStackDepths.Count == 0)
                TimeSpent = TimeSpent.Add(DateTime.Now.Subtract(lastVisitTimeStamp));
        }

        /// <summary>
        /// Only enforces the recording-mode guard; it stores nothing.
        /// </summary>
        public void EnterMethod(String methodName)
        {
            if (deserialized)
                throw new Exception("ClassState.EnterMethod cannot be called on a deserialized object");
        }

        /// <summary>
        /// Returns true when a return at this depth leaves the latest entry into the class. With
        /// depths [3,5] on the stack, depth 5 pops and gives true, while depth 4 gives false and
        /// leaves the stack alone; on an empty stack Peek throws InvalidOperationException.
        /// </summary>
        public bool ExitMethod(String methodName, int currentStackDepth)
        {
            if (deserialized)
                throw new Exception("ClassState.ExitMethod cannot be called on a deserialized object");
            if (entryStackDepths.Peek() == currentStackDepth)
            {
                entryStackDepths.Pop();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Finds or creates the state for this object on first touch: a Thread gets a
        /// ThreadSharedObjectState named after the thread, and any other object gets a
        /// SharedObjectState named from the entry context. Each touch then adds the operation with
        /// the context's Context value.
        /// </summary>
        public void TouchSharedObject(object sharedObject, Operation operation, AfterburnerEntryContext afterburnerEntryContext)
        {
            if (deserialized)
                throw new Exception("ClassState.TouchSharedObject cannot be called on a deserialized object");
            SharedObjectState sharedObjectState;
            if (!touchedSharedObjectStates.TryGetValue(sharedObject, out sharedObjectState))
                touchedSharedObjectStates[sharedObject] = sharedObjectState =
                    (sharedObject is System.Threading.Thread)
                        ? new ThreadSharedObjectState((System.Threading.Thread)sharedObject)
                        : new SharedObjectState(sharedObject, afterburnerEntryContext.NamedObjectName);
            sharedObjectState.AddOperation(operation, afterburnerEntryContext.Context);
        }

        public override String ToString()
        {
            StringBuilder output = new StringBuilder();
            output.Append("ClassState={");
            output.Append("NamespaceAndNestedName=");
            output.Append(NamespaceAndNestedName);
            output.Append(";VisitsCount=");
            output.Append(VisitsCount);
            output.Append(";TimeSpent=");
            output.Append(TimeSpent);
            output.Append(";SharedObjects=[");
            bool first = true;
            foreach (SharedObjectState sharedObject in touchedSharedObjectStates.Values)
            {
                if (!first)
                    output.Append(",");
                first = false;
                output.Append(sharedObject);
            }
            output.Append("]}");
            return output.ToString();
        }

        #region IForestNodeData

        /// <summary>
        /// Unique per app domain and class: domain "D" and class "Ns.C" give "D_Ns.C". It names the
        /// entries in the global map.
        /// </summary>
        public String Key
        {
            get { return AppDomainName + "_" + NamespaceAndNestedName; }
        }

        public void Merge(ClassState otherClassState)
        {
        }

        /// <summary>
        /// The first call builds a SortedDictionary keyed by each state's OnSerializing surrogate
        /// key. A state whose key is already present hands its operations to the kept state's
        /// AddOperation, once per context string or once with null, and is then dropped. The flag
        /// is set before this work.
        /// </summary>
        public String OnSerializing()
        {
            if (deserialized)
                throw new Exception("ClassState.OnSerializing cannot be called on a deserialized object");
            if (serialized)
                return Key;
            serialized = true;
            // Eliminate duplicate entries
            SortedDictionary<object, SharedObjectState> mergedTouchedSharedObjectStates = new SortedDictionary<object, SharedObjectState>();
            foreach (SharedObjectState sharedObject in touchedSharedObjectStates.Values)
            {
                object surrogateKey = sharedObject.OnSerializing();
                SharedObjectState mergedTouchedSharedObjectState;
                if (mergedTouchedSharedObjectStates.TryGetValue(surrogateKey, out mergedTouchedSharedObjectState))
                {
                    if (sharedObject.ContextStrings != null && sharedObject.ContextStrings.Count > 0)
                        foreach (String contextString in sharedObject.ContextStrings)
                            mergedTouchedSharedObjectState.AddOperation(sharedObject.Operations, contextString);
                    else
                        mergedTouchedSharedObjectState.AddOperation(sharedObject.Operations, null);
                }
                else
                    mergedTouchedSharedObjectStates.Add(surrogateKey, sharedObject);
            }
            // From here on the local map is keyed by surrogate keys in sorted order, and that map
            // is what gets serialized.
            touchedSharedObjectStates = mergedTouchedSharedObjectStates;
            return Key;
        }

        #region Invalid IForestNodeData implementation

        public bool IsMultiData
        {
            get { return false; }
        }

        public ClassState CreateMultiData(ClassState[] classStates)
        {
            throw new NotSupportedException("ClassState has no multi data");
        }

        #endregion

        #endregion

        #region Serizalization

        /// <summary>
        /// Called by the serializer after this object is rebuilt; from then on the recording
        /// methods throw and the global members become usable.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            deserialized = true;
        }

        #endregion
 
        #region Global structures

        /// <summary>
        /// Static, so every instance in the app domain shares it; GlobalClassState creates it
        /// lazily and maps each Key to its canonical clone.
        /// </summary>
        [NonSerialized]
        static IDictionary<String, ClassState> globalClassStateMap;

        public static IDictionary<String, ClassState> GlobalClasses
        {
            get { return globalClassStateMap; }
        }

        /// <summary>
        /// Does nothing before first use, when the map is still null; otherwise it empties the map
        /// but keeps the same instance.
        /// </summary>
        public static void Reset()
        {
            if (globalClassStateMap != null)
                globalClassStateMap.Clear();
        }

        [NonSerialized]
        ClassState globalClassState;

        /// <summary>
        /// The first deserialized instance with a given Key clones itself into the static map, and
        /// every later one with that Key finds the same clone; each instance caches the result in
        /// globalClassState.
        /// </summary>
        public ClassState GlobalClassState
        {
            get
            {
                if (!deserialized)
                    throw new Exception("ClassState.GlobalClassState can be called on a deserialized object only");
                if (globalClassState == null)
                {
                    if (globalClassStateMap == null)
                        globalClassStateMap = new Dictionary<String, ClassState>();
                    if (!globalClassStateMap.TryGetValue(Key, out globalClassState))
                    {
                        globalClassStateMap.Add(Key, globalClassState = Clone());
                        // Pointing the clone at itself makes its own GlobalClassState return
                        // itself, which is what the this != GlobalClassState guards test; a
                        // non-canonical instance fails them.
                        globalClassState.globalClassState = globalClassState;
                        // Only the canonical clone owns the aggregation map that
                        // TouchThreadSharedObject fills.
                        globalClassState.globalTouchedSharedObjectStates = new Dictionary<object, SharedObjectState>();
                    }
                }

                return globalClassState;
            }
        }

        #region IEnumerable<SharedObjectState>

        [NonSerialized]
        IDictionary<object, SharedObjectState> globalTouchedSharedObjectStates;

        public IEnumerable<SharedObjectState> LocalEnumerator
        {
            get { return touchedSharedObjectStates.Values; }
        }

        /// <summary>
        /// Only the canonical clone may enumerate, and it yields the aggregated map, including any
        /// group states made by GroupSharedObjects.
        /// </summary>
        public IEnumerator<SharedObjectState> GetEnumerator()
        {
            if (this != GlobalClassState)
                throw new Exception("ClassState.GetEnumerator can be called on a global object only");
            return globalTouchedSharedObjectStates.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Registers the shared object's GlobalSharedObjectState under its Key the first time, then
        /// adds this state's operations and context strings, tagged with the thread key and this
        /// class's Key.
        /// </summary>
        public void TouchThreadSharedObject(object threadStateKey, SharedObjectState sharedObjectState)
        {
            if (this != GlobalClassState)
                throw new Exception("ClassState.TouchThreadSharedObject can be called on a global object only");
            if (!globalTouchedSharedObjectStates.ContainsKey(sharedObjectState.Key))
                globalTouchedSharedObjectStates.Add(sharedObjectState.Key, sharedObjectState.GlobalSharedObjectState);
            sharedObjectState.GlobalSharedObjectState.AddThreadOperations(
                threadStateKey, Key, sharedObjectState.Operations, sharedObjectState.ContextStrings);
        }

        /// <summary>
        /// Partitions the aggregated states: each pass takes the first remaining state and removes
        /// it along with every state equivalent to it. A set of two or more becomes one group
        /// state, and a single state stays as it is. Example: A, B, C with C equivalent to A gives
        /// {A, C} and {B}.
        /// </summary>
        public void GroupSharedObjects()
        {
            if (this != GlobalClassState)
                throw new Exception("ClassState.GroupSharedObjects can be called on a global object only");
            LinkedList<SharedObjectState> copy = new LinkedList<SharedObjectState>(globalTouchedSharedObjectStates.Values);
            IDictionary<object, SharedObjectState> newGlobalTouchedSharedObjectStates = new Dictionary<object, SharedObjectState>();
            while (copy.Count > 0)
            {
                IList<SharedObjectState> equivalentSharedObjectStates = ExtractEquivalentSharedObjects(copy);
                if (equivalentSharedObjectStates.Count > 1)
                {
                    // The type of the first member decides whether the set becomes a thread group
                    // or a plain shared-object group.
                    if (equivalentSharedObjectStates[0] is ThreadSharedObjectState)
                    {
                        ThreadSharedObjectState threadSharedObjectState = new ThreadSharedObjectGroupState(equivalentSharedObjectStates);
                        newGlobalTouchedSharedObjectStates.Add(threadSharedObjectState.Key, threadSharedObjectState.GlobalSharedObjectState);
                    }
                    else
                    {
                        SharedObjectState sharedObjectState = new SharedObjectGroupState(this, equivalentSharedObjectStates);
                        newGlobalTouchedSharedObjectStates.Add(sharedObjectState.Key, sharedObjectState.GlobalSharedObjectState);
                    }
                }
                else
                    newGlobalTouchedSharedObjectStates.Add(equivalentSharedObjectStates[0].Key, equivalentSharedObjectStates[0]);
            }
            globalTouchedSharedObjectStates = newGlobalTouchedSharedObjectStates;
        }

        #endregion

        #region Utils
        
        /// <summary>
        /// Copies the scalar fields and shares the global fields by reference; the local map and
        /// the entry stack are not copied.
        /// </summary>
        protected virtual void CopyTo(ClassState classState)
        {
            if (!deserialized)
                throw new Exception("ClassState.CopyTo can be called on a deserialized object only");
            classState.AppDomainName = AppDomainName;
            classState.NamespaceAndNestedName = NamespaceAndNestedName;
            classState.VisitsCount = VisitsCount;
            classState.TimeSpent = TimeSpent;
            classState.isHidden = this.isHidden;
            classState.deserialized = deserialized;
            classState.globalClassState = globalClassState;
            classState.globalTouchedSharedObjectStates = globalTouchedSharedObjectStates;
        }

        /// <summary>
        /// Takes the first node as the reference and compares it with every node, itself included,
        /// removing matches from the list as it goes; the list must not be empty.
        /// </summary>
        IList<SharedObjectState> ExtractEquivalentSharedObjects(LinkedList<SharedObjectState> sharedObjectStates)
        {
            IList<SharedObjectState> equivalentSharedObjectStates = new List<SharedObjectState>();
            SharedObjectState equivalenceKey = sharedObjectStates.First.Value;
            var it = sharedObjectStates.First;
            while (it != null)
            {
                // Read before Remove, which detaches the node and clears its Next.
                var preNext = it.Next;
                if (equivalenceKey.IsEquivalent(this, it.Value))
                {
                    equivalentSharedObjectStates.Add(it.Value);
                    sharedObjectStates.Remove(it);
                }
                it = preNext;
            }
            return equivalentSharedObjectStates;
        }

        #endregion
    }
}
