/*
 * Records one thread's execution as a forest of class nodes, together with the shared objects
 * touched inside each class, and later merges such records across app domains. While live,
 * EnterMethod and ExitMethod push and pop class nodes, and TouchSharedObject attributes accesses
 * to the current class. On serialization the Thread reference becomes a "Thread_<id>" string.
 * After deserialization, only Globalize, CopyTo and Clone are allowed, while the recording methods
 * throw. Globalize merges states with the same key into a static map. FlattenedThreadState and
 * IsEquivalent then compare threads by their ordered class and shared-object sequences.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Runtime.Forest;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    [Serializable]
    public class ThreadState : IEnumerable<Wellavan.Afterburner.Common.Tuple<ClassState, ClassState>>
    {
        private string appDomainName;
        private object threadObject;
        private int threadId;
        private string threadName;
        private ThreadType threadType;
        private string constructingClassName;
        private string firstEntryMethodName;
        [NonSerialized]
        static private Dictionary<Thread, string> surrogateThreadObjectMap;
        /// <summary>
        /// The only recorded structure that is serialized. visitedClasses, currentClassNode and
        /// currentStackDepth are live-only bookkeeping.
        /// </summary>
        private Forest<string, ClassState> multiStack = new Forest<string, ClassState>();
        [NonSerialized]
        readonly private Dictionary<string, ClassState> visitedClasses = new Dictionary<string, ClassState>();
        [NonSerialized]
        private static string commonAppDomainName = Utils.GetAppDomainName();
        [NonSerialized]
        private Node<string, ClassState> currentClassNode = null;
        [NonSerialized]
        private int currentStackDepth = 0;

        [NonSerialized]
        private bool deserialized = false;

        // ---------- construction ----------
        public ThreadState()
        {
            this.AppDomainName = commonAppDomainName;

            Thread thread = Thread.CurrentThread;
            this.ThreadObject = thread;

            this.ThreadId = thread.ManagedThreadId;
        }

        /// <summary>
        /// CopyTo requires this argument to be deserialized, so Clone works only on deserialized
        /// states.
        /// </summary>
        public ThreadState(ThreadState threadState)
        {
            threadState.CopyTo(this);
        }

        public virtual ThreadState Clone()
        {
            return new ThreadState(this);
        }

        // ---------- properties for GUI access ----------
        public string AppDomainName
        {
            get
            {
                return this.appDomainName;
            }
            private set
            {
                this.appDomainName = value;
            }
        }

        public object ThreadObject
        {
            get
            {
                return this.threadObject;
            }
            private set
            {
                this.threadObject = value;
            }
        }

        public int ThreadId
        {
            get
            {
                return this.threadId;
            }
            private set
            {
                this.threadId = value;
            }
        }

        public string ThreadName
        {
            get
            {
                return this.threadName;
            }
            private set
            {
                this.threadName = value;
            }
        }

        public ThreadType ThreadType
        {
            get
            {
                return this.threadType;
            }
            private set
            {
                this.threadType = value;
            }
        }

        public string ConstructingClassName
        {
            get
            {
                return this.constructingClassName;
            }
            private set
            {
                this.constructingClassName = value;
            }
        }

        public string FirstEntryMethodName
        {
            get
            {
                return this.firstEntryMethodName;
            }
            private set
            {
                this.firstEntryMethodName = value;
            }
        }

        // ---------- record state at run-time ----------
        public object Key
        {
            get
            {
                return this.ThreadObject;
            }
        }

        public void EnterMethod(string classNamespaceAndNestedName, string methodName)
        {
            if (deserialized)
            {
                throw new Exception("ThreadState.EnterMethod cannot be called on a deserialized object");
            }

            // From here on the name returned by the Common helper is used, both for node
            // comparison and for visitedClasses lookups.
            classNamespaceAndNestedName = Wellavan.Afterburner.Common.Utils.GetAncesstorIfCompilerGeneratedNestedClass(classNamespaceAndNestedName);

            // A node is added only when the class changes. For example, A.f calling A.g calling
            // B.h yields node A with child B, while A.g stays on A's node.
            if (currentClassNode == null || classNamespaceAndNestedName != this.currentClassNode.Data.NamespaceAndNestedName)
            {
                // Set once, from the first class entry, in the form "Namespace.Class.Method()".
                if (firstEntryMethodName == null)
                {
                    firstEntryMethodName = classNamespaceAndNestedName + "." + methodName + "()";
                }

                ClassState classState;
                if (!visitedClasses.TryGetValue(classNamespaceAndNestedName, out classState))
                {
                    visitedClasses[classNamespaceAndNestedName] = classState = new ClassState(classNamespaceAndNestedName);
                }

                // Receives the depth before the increment below. ExitMethod decrements first, so
                // it passes the same value back on the matching exit.
                classState.EnterClass(currentStackDepth);

                currentClassNode = multiStack.AddChild(currentClassNode, classState);
            }
            currentClassNode.Data.EnterMethod(methodName);

            currentStackDepth++;

            // Any method name containing "inalize" marks the thread as GC.
            if (methodName.Contains("inalize"))
            {
                ThreadType |= ThreadType.GC;
            }
        }

        public void ExitMethod(string classNamespaceAndNestedName, string methodName)
        {
            if (deserialized)
            {
                throw new Exception("ThreadState.ExitMethod cannot be called on a deserialized object");
            }

            // Example: entering A.f at depth 0 calls EnterClass(0) and leaves depth 1. The
            // matching exit restores 0 and passes it to ClassState.ExitMethod. When that returns
            // true, the class is exited and the current node moves back to its parent.
            currentStackDepth--;
            if (currentClassNode.Data.ExitMethod(methodName, currentStackDepth))
            {
                currentClassNode.Data.ExitClass();

                currentClassNode = currentClassNode.Parent;
            }
        }

        public void TouchSharedObject(object sharedObject, Operation operation, AfterburnerEntryContext afterburnerEntryContext)
        {
            if (deserialized)
            {
                throw new Exception("ThreadState.TouchSharedObject cannot be called on a deserialized object");
            }

            // The delayed lookup runs only while no type flag is set yet. EnterMethod's GC flag or
            // SetConstructingClass's Constructed flag also stop it.
            if (this.ThreadType == 0)
            {
                initDelayedThreadParameters();
            }

            currentClassNode.Data.TouchSharedObject(sharedObject, operation, afterburnerEntryContext);
        }

        public override string ToString()
        {
            return "ThreadState={" +
                       "AppDomainName=" + AppDomainName +
                       ";ThreadId=" + ThreadId +
                       ";ThreadName=" + ThreadName +
                       ";ThreadType=" + ThreadType +
                       ";ConstructingClassName=" + ConstructingClassName +
                       ";FirstEntryMethodName=" + FirstEntryMethodName +
                       ";MultiStack=" + multiStack + "}";
        }

        // ---------- serialization handling ----------
        [OnSerializing]
        internal void OnSerializing(StreamingContext context)
        {
            // Throws on a deserialized state. A live Thread is swapped for its surrogate, and an
            // existing surrogate is kept as is.
            if (deserialized)
            {
                throw new Exception("ThreadState.OnSerializing cannot be called on a deserialized object");
            }

            // Thread objects are replaced by string surrogates before serialization, and the live
            // Thread reference is lost from this object; a second serialization keeps the surrogate.
            if (ThreadObject is Thread)
                ThreadObject = getSurrogateThreadObject(ThreadObject);
        }

        static internal string getSurrogateThreadObject(object threadObject)
        {
            if (surrogateThreadObjectMap == null)
            {
                surrogateThreadObjectMap = new Dictionary<Thread, string>();
            }

            Thread thread = (Thread)threadObject;

            string surrogateThreadObject;
            if (!surrogateThreadObjectMap.TryGetValue(thread, out surrogateThreadObject))
            {
                // Example: a thread with ManagedThreadId 7 becomes "Thread_7".
                surrogateThreadObject = "Thread_" + thread.ManagedThreadId;
                surrogateThreadObjectMap.Add(thread, surrogateThreadObject);
            }

            return surrogateThreadObject;
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            deserialized = true;
        }

        // ---------- global threads ----------
        [NonSerialized]
        static private IDictionary<object, ThreadState> globalThreadStateMap;

        public static IDictionary<object, ThreadState> GlobalThreads
        {
            get
            {
                return globalThreadStateMap;
            }
        }

        /// <summary>
        /// Empties the static map but keeps the instance. A null map, meaning Globalize has never
        /// run, is left null.
        /// </summary>
        public static void Reset()
        {
            if (globalThreadStateMap != null)
            {
                globalThreadStateMap.Clear();
            }
        }

        /// <summary>
        /// When a state with the same key already exists, this state's roots are appended to that
        /// state's forest and this object is not stored. Either way, this state's own class nodes
        /// then push their local shared-object states into the matching global ClassState under
        /// this key.
        /// </summary>
        public void Globalize()
        {
            if (!deserialized)
            {
                throw new Exception("ThreadState.GlobalThreadState can be called on a deserialized object only");
            }

            if (globalThreadStateMap == null)
            {
                globalThreadStateMap = new Dictionary<object, ThreadState>();
            }

            ThreadState previousThreadState;
            if (globalThreadStateMap.TryGetValue(Key, out previousThreadState))
            {
                previousThreadState.multiStack.AddRoots(multiStack);
            }
            else
            {
                globalThreadStateMap.Add(Key, this);
            }

            foreach (Wellavan.Afterburner.Common.Tuple<ClassState, ClassState> tuple in this)
            {
                ClassState localClassState = tuple.Item2;
                ClassState globalClassState = localClassState.GlobalClassState;

                foreach (SharedObjectState localSharedObjectState in localClassState.LocalEnumerator)
                {
                    globalClassState.TouchThreadSharedObject(Key, localSharedObjectState);
                }
            }
        }

        /// <summary>
        /// Sets the Constructed flag in addition to any flags already present.
        /// </summary>
        public void SetConstructingClass(string constructingClassName)
        {
            ConstructingClassName = constructingClassName;
            ThreadType |= ThreadType.Constructed;
        }

        /// <summary>
        /// Yields one pair per node, in the forest's enumeration order: the parent's ClassState, or
        /// null for a root, and the node's own ClassState.
        /// </summary>
        public IEnumerator<Wellavan.Afterburner.Common.Tuple<ClassState, ClassState>> GetEnumerator()
        {
            foreach (Node<string, ClassState> node in multiStack)
            {
                yield return new Wellavan.Afterburner.Common.Tuple<ClassState, ClassState>((node.Parent == null ? null : node.Parent.Data), node.Data);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        // ---------- libBIG (graph) support ----------
        public bool IsEquivalent(ThreadState otherThreadState)
        {
            // Reference-equal states short-circuit. Otherwise the cached flattened sequences must
            // match element by element using Equals.
            if (this == otherThreadState)
            {
                return true;
            }

            IList<object> flattenedThis = this.FlattenedThreadState;
            IList<object> flattenedOther = otherThreadState.FlattenedThreadState;

            if (flattenedThis.Count != flattenedOther.Count)
            {
                return false;
            }

            for (int i = 0; i < flattenedThis.Count; i++)
            {
                if (!flattenedThis[i].Equals(flattenedOther[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies field values onto the target, including the deserialized flag and the
        /// flattened-sequence cache. The target's live-only fields keep their initial values.
        /// </summary>
        protected virtual void CopyTo(ThreadState threadState)
        {
            if (!deserialized)
            {
                throw new Exception("ThreadState.CopyTo can be called on a deserialized object only");
            }

            threadState.AppDomainName = this.AppDomainName;
            threadState.ThreadObject = this.ThreadObject;
            threadState.ThreadId = this.ThreadId;
            threadState.ThreadName = this.ThreadName;
            threadState.ThreadType = this.ThreadType;
            threadState.ConstructingClassName = this.ConstructingClassName;
            threadState.FirstEntryMethodName = this.FirstEntryMethodName;
            threadState.multiStack = this.multiStack;
            threadState.deserialized = this.deserialized;
            threadState.flattenedThreadState = this.flattenedThreadState;
        }

        private void initDelayedThreadParameters()
        {
            // After serialization ThreadObject is the surrogate; the recording thread is this one.
            Thread thread = ThreadObject as Thread ?? Thread.CurrentThread;

            // ThreadName may stay null when the thread was never named.
            ThreadName = thread.Name;
            if (thread.IsThreadPoolThread)
            {
                ThreadType |= ThreadType.Pool;
            }
            SynchronizationContext synchronizationContext = SynchronizationContext.Current;
            if (synchronizationContext != null)
            {
                string typeString = synchronizationContext.GetType().FullName;
                // The thread counts as GUI when the current synchronization context type is the
                // Windows Forms or WPF dispatcher one, matched by full type name.
                if ((typeString == "System.Windows.Forms.WindowsFormsSynchronizationContext") ||
                    (typeString == "System.Windows.Threading.DispatcherSynchronizationContext"))
                {
                    ThreadType |= ThreadType.GUI;
                }
            }
            if (thread.IsBackground)
            {
                ThreadType |= ThreadType.Background;
            }
            // Applies ThreadType.None when no other flag was found.
            if (this.ThreadType == 0)
            {
                this.ThreadType = ThreadType.None;
            }
        }

        // ---------- comparing sequence of different traces, used in libBIGGraph ----------
        [NonSerialized]
        private IList<object> flattenedThreadState;

        /// <summary>
        /// Built once and cached. For each node, it adds the global class key, then a key and
        /// operations pair for each shared object this thread touched in that class with operations
        /// other than Operation.None. Two threads with the same classes and accesses in the same
        /// order produce equal lists.
        /// </summary>
        private IList<object> FlattenedThreadState
        {
            get
            {
                if (flattenedThreadState == null)
                {
                    flattenedThreadState = new List<object>();

                    foreach (Wellavan.Afterburner.Common.Tuple<ClassState, ClassState> tuple in this)
                    {
                        ClassState globalClassState = tuple.Item2.GlobalClassState;

                        flattenedThreadState.Add(globalClassState.Key);

                        foreach (SharedObjectState globalSharedObjectState in globalClassState)
                        {
                            // Null or Operation.None means this thread did not touch the object
                            // within that class, so the object is left out of the sequence.
                            ThreadOperations threadOperations = globalSharedObjectState.GetThreadOperations(Key, globalClassState.Key);

                            if ((threadOperations != null) && (threadOperations.Operations != Operation.None))
                            {
                                flattenedThreadState.Add(globalSharedObjectState.Key);
                                flattenedThreadState.Add(threadOperations.Operations);
                            }
                        }
                    }
                }

                return flattenedThreadState;
            }
        }

    }
}
