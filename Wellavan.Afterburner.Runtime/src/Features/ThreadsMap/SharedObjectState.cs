using System;
using System.Collections.Generic;

using Wellavan.Afterburner.Common;


namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    [Serializable]
    public class SharedObjectState: IEnumerable<ThreadOperations>
    {
        /// <summary>
        /// Read once when the type is initialized. Each instance built by the main constructor
        /// takes it as its domain name.
        /// </summary>
        [NonSerialized]
        static String commonAppDomainName = Utils.GetAppDomainName();
        /// <summary>
        /// Static and shared by all instances in the domain. It maps a live object to its
        /// surrogate, so one object touched from several classes gets the same surrogate. Lookup
        /// uses the object's Equals and GetHashCode.
        /// </summary>
        [NonSerialized]
        static Dictionary<object, String> surrogateSharedObjectMap;
        /// <summary>
        /// Restarts at zero only when the surrogate map is first created. It grows only for unnamed
        /// objects.
        /// </summary>
        [NonSerialized]
        static int surrogateSharedObjectId;
        String appDomainName;
        /// <summary>
        /// Holds the live object while recording. OnSerializing replaces it with the surrogate
        /// string, and that string is what gets serialized.
        /// </summary>
        object sharedObject;
        /// <summary>
        /// InstanceString stays null until OnSerializing, unless a subclass sets it.
        /// </summary>
        String typeString, instanceString;
        String namedObjectName;
        /// <summary>
        /// The local record. It stays null until the first AddOperation, and its thread and class
        /// keys are null.
        /// </summary>
        ThreadOperations threadOperations;

        /// <summary>
        /// Neither flag is serialized, so a deserialized copy starts with serialized false. Only
        /// the OnDeserialized callback sets deserialized.
        /// </summary>
        [NonSerialized]
        bool serialized;
        [NonSerialized]
        bool deserialized;

        /// <summary>
        /// GetType on a null sharedObject throws a NullReferenceException, so a null object cannot
        /// be tracked. InstanceString is left null here.
        /// </summary>
        public SharedObjectState(object sharedObject, String namedObjectName)
        {
            AppDomainName = commonAppDomainName;
            SharedObject = sharedObject;
            NamedObjectName = namedObjectName;
            TypeString = SharedObject.GetType().FullName;
        }

        /// <summary>
        /// CopyTo throws unless the source is deserialized. It does not copy threadOperations, so
        /// the new instance has none of the source's local operations.
        /// </summary>
        public SharedObjectState(SharedObjectState sharedObjectState)
        {
            sharedObjectState.CopyTo(this);
        }

        /// <summary>
        /// Subclasses override this so that GlobalSharedObjectState builds the global clone with
        /// the right type.
        /// </summary>
        public virtual SharedObjectState Clone()
        {
            return new SharedObjectState(this);
        }

        public String AppDomainName
        {
            get { return appDomainName; }
            private set { appDomainName = value; }
        }

        public object SharedObject
        {
            get { return sharedObject; }
            private set { sharedObject = value; }
        }
        
        public String TypeString
        {
            get { return typeString; }
            protected set { typeString = value; }
        }

        public String InstanceString
        {
            get { return instanceString; }
            protected set { instanceString = value; }
        }

        public String NamedObjectName
        {
            get { return namedObjectName; }
            protected set
            {
                namedObjectName = value;
            }
        }

        public Operation Operations
        {
            get
            {
                // Only local instances hold a single threadOperations. A global instance keeps
                // per-thread entries in globalThreadOperations.
                if (this == globalSharedObjectState)
                    throw new Exception("SharedObjectState.Operations cannot be called on a global object");
                // Throws a NullReferenceException if AddOperation has never been called.
                return threadOperations.Operations;
            }
        }

        public HashSet<String> ContextStrings
        {
            get
            {
                if (this == globalSharedObjectState)
                    throw new Exception("SharedObjectState.ContextStrings cannot be called on a global object");
                return threadOperations.ContextStrings;
            }
        }

        /// <summary>
        /// Gives the live object before OnSerializing and the surrogate string after it. The global
        /// map and the ClassState maps are keyed by this value.
        /// </summary>
        public object Key
        {
            get { return SharedObject; }
        }

        public void AddOperation(Operation operation, String contextString)
        {
            if (deserialized)
                throw new Exception("SharedObjectState.AddOperation cannot be called on a deserialized object");
            // Local entries are not tied to a thread or class, so both keys stay null.
            if (threadOperations == null)
                threadOperations = new ThreadOperations(null, null, operation, contextString);
            else
                threadOperations.Add(operation, contextString);
        }

        /// <summary>
        /// When TypeString or InstanceString is null, the value is computed from the current
        /// object. The instance text may then hold the text of an exception thrown by its ToString.
        /// </summary>
        public override String ToString()
        {
            return "SharedObjectState={AppDomainName=" + AppDomainName
                + ";SharedObject=" + PrettyPrinter.ToPrettyString(SharedObject)
                + ";TypeString=" + (TypeString ?? SharedObject.GetType().FullName)
                + ";InstanceString=" + (InstanceString ?? ComputeInstanceString(true))
                + ";NamedObjectName=" + NamedObjectName
                + ";Operations=" + (threadOperations != null ? threadOperations.Operations.ToString() : "null") + "}";
        }

        /// <summary>
        /// Returns the surrogate that ClassState uses as the key of its merged map. Repeated calls
        /// return the same string without computing it again.
        /// </summary>
        public String OnSerializing()
        {
            if (deserialized)
                throw new Exception("SharedObjectState.OnSerializing cannot be called on a deserialized object");
            // Once serialized, SharedObject is already the surrogate string. Its ToString returns
            // that string.
            if (serialized)
                return SharedObject.ToString();
            serialized = true;
            // Captured before the live object is replaced, because ToString on the surrogate would
            // say nothing about the original.
            InstanceString = ComputeInstanceString(false);
            String surrogateSharedObject = getSurrogateSharedObject();
            SharedObject = surrogateSharedObject;
            return surrogateSharedObject;
        }

        #region Serizalization

        /// <summary>
        /// The serializer calls this after the object is rebuilt. From then on, recording methods
        /// throw and the global methods are allowed.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            deserialized = true;
        }

        #endregion

        #region Global structures

        /// <summary>
        /// Created on the first GlobalSharedObjectState call, so GlobalSharedObjects is null until
        /// then.
        /// </summary>
        [NonSerialized]
        static IDictionary<object, SharedObjectState> globalSharedObjectStateMap;

        public static IDictionary<object, SharedObjectState> GlobalSharedObjects
        {
            get { return globalSharedObjectStateMap; }
        }

        /// <summary>
        /// Only the global map is cleared. The surrogate map and its counter keep their contents.
        /// </summary>
        public static void Reset()
        {
            if (globalSharedObjectStateMap != null)
                globalSharedObjectStateMap.Clear();
        }

        /// <summary>
        /// Null until GlobalSharedObjectState resolves it. On the global instance it points to
        /// itself, and the global-only checks compare against this field directly.
        /// </summary>
        [NonSerialized]
        protected SharedObjectState globalSharedObjectState;

        /// <summary>
        /// The result is cached in the field, so later calls skip the map lookup.
        /// </summary>
        public SharedObjectState GlobalSharedObjectState
        {
            get
            {
                if (!deserialized)
                    throw new Exception("SharedObjectState.GlobalSharedObjectState can be called on a deserialized object only");
                if (globalSharedObjectState == null)
                {
                    if (globalSharedObjectStateMap == null)
                        globalSharedObjectStateMap = new Dictionary<object, SharedObjectState>();
                    // Entries with the same surrogate Key, from any class or thread, share one
                    // global state.
                    if (!globalSharedObjectStateMap.TryGetValue(Key, out globalSharedObjectState))
                    {
                        // TryGetValue has just set the field to null, so the clone copies a null
                        // global link and a null table. The next two lines then make the clone
                        // global.
                        globalSharedObjectStateMap.Add(Key, globalSharedObjectState = Clone());
                        globalSharedObjectState.globalSharedObjectState = globalSharedObjectState;
                        globalSharedObjectState.globalThreadOperations = new SortedDictionary<String, ThreadOperations>();
                    }
                }

                return globalSharedObjectState;
            }
        }

        #region IEnumerable<ThreadOperations>

        /// <summary>
        /// Exists only on a global instance. It is keyed by the string from GetThreadOperationsKey
        /// and kept sorted by that key.
        /// </summary>
        [NonSerialized]
        protected IDictionary<String, ThreadOperations> globalThreadOperations;

        /// <summary>
        /// This checks the field, not the property, so a local instance throws even after its
        /// global state has been resolved.
        /// </summary>
        public IEnumerator<ThreadOperations> GetEnumerator()
        {
            if (this != globalSharedObjectState)
                throw new Exception("SharedObjectState.GetEnumerator can be called on a global object only");
            return globalThreadOperations.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        
        /// <summary>
        /// Keeps one entry per thread and class pair, and a repeated pair ORs its flags and joins
        /// its contexts. Example: thread key "T1" and class key "App_Ns.C" give the entry key
        /// "ThreadStateKey=T1,ClassStateKey=App_Ns.C".
        /// </summary>
        public virtual void AddThreadOperations(
            object threadStateKey, String classStateKey, Operation operations, HashSet<String> contextStrings)
        {
            if (this != globalSharedObjectState)
                throw new Exception("SharedObjectState.AddThreadOperations can be called on a global object only");
            String threadOperationsKey = GetThreadOperationsKey(threadStateKey, classStateKey);
            ThreadOperations threadOperations;
            if (!globalThreadOperations.TryGetValue(threadOperationsKey, out threadOperations))
                globalThreadOperations[threadOperationsKey] =
                    new ThreadOperations(threadStateKey, classStateKey, operations, contextStrings);
            else
                threadOperations.Add(operations, contextStrings);
        }

        /// <summary>
        /// Returns the stored entry itself, so a caller that changes it changes the global table.
        /// It returns null when the pair was never added.
        /// </summary>
        public virtual ThreadOperations GetThreadOperations(object threadStateKey, String classStateKey)
        {
            if (this != globalSharedObjectState)
                throw new Exception("SharedObjectState.GetThreadOperations can be called on a global object only");
            ThreadOperations threadOperations;
            if (globalThreadOperations.TryGetValue(GetThreadOperationsKey(threadStateKey, classStateKey), out threadOperations))
                return threadOperations;
            return null;
        }

        /// <summary>
        /// The other state's table is read directly, so it is expected to be a global instance as
        /// well.
        /// </summary>
        public bool IsEquivalent(ClassState classState, SharedObjectState otherSharedObjectState)
        {
            if (this != globalSharedObjectState)
                throw new Exception("SharedObjectState.IsEquivalent can be called on a global object only");
            if (this == otherSharedObjectState)
                return true;
            // Objects of different types never match, even when their operations are the same.
            if (TypeString != otherSharedObjectState.TypeString)
                return false;
            // The check is run in both directions, so each side's entries for this class must
            // exist on the other with equal flags. Entries for other classes are ignored.
            if (!IsEquivalent(classState.Key, this.globalThreadOperations.Values, otherSharedObjectState.globalThreadOperations))
                return false;
            if (!IsEquivalent(classState.Key, otherSharedObjectState.globalThreadOperations.Values, this.globalThreadOperations))
                return false;
            return true;
        }

        /// <summary>
        /// Example: if this side has Read for thread T1 and the target has Read|Write for T1, the
        /// flags differ and the result is false. A source entry for T1 that has no target entry
        /// also gives false.
        /// </summary>
        bool IsEquivalent(
            String classStateKey, ICollection<ThreadOperations> sourceThreadOperations, IDictionary<String, ThreadOperations> targetThreadOperations)
        {
            foreach (ThreadOperations sourceEntry in sourceThreadOperations)
                if (classStateKey == sourceEntry.ClassStateKey)
                {
                    String sourceEntryKey = GetThreadOperationsKey(sourceEntry.ThreadStateKey, sourceEntry.ClassStateKey);
                    ThreadOperations targetEntry;
                    if (!targetThreadOperations.TryGetValue(sourceEntryKey, out targetEntry)
                            || sourceEntry.Operations != targetEntry.Operations)
                        return false;
                }
            return true;
        }

        #endregion

        #region Utils

        /// <summary>
        /// For serialization, a ToString result that equals the full type name gives null. That is
        /// what the default object.ToString returns, so only a meaningful text is kept.
        /// </summary>
        private String ComputeInstanceString(bool forDebug)
        {
            try
            {
                // A failure is expected here because the object's own ToString can throw.
                String toString = SharedObject.ToString(); // This may throw an exception
                if (forDebug)
                    return toString;
                else
                    return (toString == SharedObject.GetType().FullName) ? null : toString;
            }
            catch (Exception ex)
            {
                return forDebug ? ("Exception in ToString(): " + ex) : null;
            }
        }

        /// <summary>
        /// The lookup goes through the static map, so one live object gets the same surrogate each
        /// time it is serialized.
        /// </summary>
        protected virtual String getSurrogateSharedObject()
        {
            if (surrogateSharedObjectMap == null)
            {
                surrogateSharedObjectMap = new Dictionary<Object, String>();
                surrogateSharedObjectId = 0;
            }
            
            String surrogateSharedObject;
            if (!surrogateSharedObjectMap.TryGetValue(SharedObject, out surrogateSharedObject))
            {
                // Example: the third unnamed object in domain "App" becomes "App_SharedObject_2".
                // Named objects with the same type and name share one surrogate in every domain.
                if (NamedObjectName == null)
                    surrogateSharedObject = AppDomainName + "_SharedObject_" + (surrogateSharedObjectId++);
                else
                    surrogateSharedObject = "SharedObject_" + TypeString + "_" + NamedObjectName;
                surrogateSharedObjectMap.Add(SharedObject, surrogateSharedObject);
            }
            return surrogateSharedObject;
        }

        /// <summary>
        /// This copies neither threadOperations nor the serialized flag. The copy shares the global
        /// link and the per-thread table with the source.
        /// </summary>
        protected virtual void CopyTo(SharedObjectState sharedObjectState)
        {
            if (!deserialized)
                throw new Exception("SharedObjectState.CopyTo can be called on a deserialized object only");
            sharedObjectState.AppDomainName = AppDomainName;
            sharedObjectState.SharedObject = SharedObject;
            sharedObjectState.TypeString = TypeString;
            sharedObjectState.InstanceString = InstanceString;
            sharedObjectState.NamedObjectName = NamedObjectName;
            sharedObjectState.deserialized = deserialized;
            sharedObjectState.globalSharedObjectState = globalSharedObjectState;
            sharedObjectState.globalThreadOperations = globalThreadOperations;
        }

        private String GetThreadOperationsKey(object threadStateKey, String classStateKey)
        {
            // The cast throws InvalidCastException if threadStateKey is not a string. A null cast
            // gives "ThreadStateKey=,ClassStateKey=...".
            return "ThreadStateKey=" + (String)threadStateKey + ",ClassStateKey=" + classStateKey;
        }

        #endregion
    }
}
