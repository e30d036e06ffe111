/*
 * Records, for one lock object, a set of integer keys that point to its acquisition stack traces
 * in a StackTracesDictionary, so each trace text is stored there and only its key is kept here.
 * Instances merge by uniting their key sets, and they expose the lock object as Key for forest
 * nodes. Before serialization, OnSerializing swaps the live lock object for a plain surrogate
 * object, shares that surrogate per lock through a static map, and keeps the lock's type name and
 * text as strings. CreateMultiData builds a separate instance whose object is an interned ArrayKey
 * over several traces and which has no stack trace of its own. After deserialization, Merge and
 * OnSerializing throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Runtime.Forest;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockPrediction
{
    /// <summary>
    /// One lock object's acquisition stack traces as keys into a shared StackTracesDictionary. It
    /// can also wrap a key of several traces acquired together.
    /// </summary>
    [Serializable]
    internal class SyncPrimitiveUsageTrace : IEnumerable<string>, IForestNodeData<Object, SyncPrimitiveUsageTrace>
    {
        /// <summary>
        /// Keys returned by StackTracesDictionary.Add; being a set, a repeated key is kept only
        /// once.
        /// </summary>
        private readonly Wellavan.Afterburner.Common.HashSet<int> _stackTracesKeys = new Wellavan.Afterburner.Common.HashSet<int>();

        /// <summary>
        /// Static and process-wide, so the same real lock maps to one surrogate for all instances.
        /// </summary>
        [NonSerialized]
        private static Dictionary<object, object> _syncPrimitiveSurrogateObjectMap;
        /// <summary>
        /// Interns ArrayKey instances; being static, interning spans every instance in the process.
        /// </summary>
        [NonSerialized]
        private static Dictionary<ArrayKey<SyncPrimitiveUsageTrace>, ArrayKey<SyncPrimitiveUsageTrace>> _multiDataKeys;
        /// <summary>
        /// Set by the first OnSerializing call; later calls return the stored surrogate without
        /// repeating the swap.
        /// </summary>
        [NonSerialized]
        private bool _serialized = false;
        /// <summary>
        /// Set by OnDeserialized; Merge and OnSerializing check it and throw.
        /// </summary>
        [NonSerialized]
        private bool _deserialized = false;

        /// <summary>
        /// Holds the real lock, then the surrogate after OnSerializing, or the interned ArrayKey
        /// for multi-data instances.
        /// </summary>
        private object _syncPrimitiveObject;
        /// <summary>
        /// Filled only by OnSerializing; until then ToString and ToPrettyString read the type from
        /// the live object.
        /// </summary>
        private string _syncPrimitiveObjectTypeString;
        private string _syncPrimitiveObjectString;
        private readonly StackTracesDictionary _stackTracesDictionary;
        private readonly bool _isMultiData;

         /// <summary>
         /// Single-lock traces are built here; multi-data instances come only from CreateMultiData.
         /// </summary>
         public SyncPrimitiveUsageTrace(object syncPrimitiveObject, string stackTrace, StackTracesDictionary stackTracesDictionary)
             : this(syncPrimitiveObject, stackTrace, stackTracesDictionary, false) 
         {
         }

        private SyncPrimitiveUsageTrace(object syncPrimitiveObject, string stackTrace, StackTracesDictionary stackTracesDictionary, bool isMultiData)
        {
            // A null object leaves the dictionary unset, so enumerating stack traces on such an
            // instance fails.
            if (syncPrimitiveObject == null)
            {
                return;
            }

            _syncPrimitiveObject = syncPrimitiveObject;

            _stackTracesDictionary = stackTracesDictionary;
            if (stackTrace != null)
            {
                int stackTraceKey = _stackTracesDictionary.Add(stackTrace);
                _stackTracesKeys.Add(stackTraceKey);
            }

            _isMultiData = isMultiData;
        }

        public object SyncPrimitiveObject
        {
            get
            {
                return _syncPrimitiveObject;
            }
        }

        // ---------- serialization handling ----------
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            _deserialized = true;
        }

        // ---------- iterating stack traces ----------
        public IEnumerator<string> GetEnumerator()
        {
            foreach (int stackTraceKey in _stackTracesKeys)
            {
                yield return _stackTracesDictionary.Get(stackTraceKey);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // ---------- merging ----------
        public object Key
        {
            get
            {
                return _syncPrimitiveObject;
            }
        }

        /// <summary>
        /// Keys are meaningful only against the dictionary that issued them, so both traces must
        /// share one StackTracesDictionary for GetEnumerator to return the right text.
        /// </summary>
        public void Merge(SyncPrimitiveUsageTrace otherSyncPrimitiveUsageTrace)
        {
            if (_deserialized)
            {
                throw new Exception("SyncPrimitiveUsageTrace.Merge cannot be called on a deserialized object");
            }

            _stackTracesKeys.UnionWith(otherSyncPrimitiveUsageTrace._stackTracesKeys);
        }

        // ---------- serialization handling ----------
        public object OnSerializing()
        {
            if (_deserialized)
            {
                throw new Exception("SyncPrimitiveUsageTrace.OnSerializing cannot be called on a deserialized object");
            }

            // Without this check, a second call would look up the surrogate itself, miss, and map
            // it to yet another surrogate.
            if (_serialized)
            {
                return _syncPrimitiveObject;
            }

            _serialized = true;
            if (_syncPrimitiveSurrogateObjectMap == null)
            {
                _syncPrimitiveSurrogateObjectMap = new Dictionary<object, object>();
            }

            object syncPrimitiveSurrogateObject;
            // Shared across instances, so every trace of the same lock gets the same surrogate
            // object.
            if (!_syncPrimitiveSurrogateObjectMap.TryGetValue(_syncPrimitiveObject, out syncPrimitiveSurrogateObject))
            {
                _syncPrimitiveSurrogateObjectMap.Add(_syncPrimitiveObject, syncPrimitiveSurrogateObject = new object());
            }

            // Type and text are captured before the real object is replaced, because a plain
            // object surrogate cannot supply them.
            _syncPrimitiveObjectTypeString = _syncPrimitiveObject.GetType().ToString();
            try
            {
                // The lock object's ToString is user code and may throw, as in ToPrettyString.
                _syncPrimitiveObjectString = _syncPrimitiveObject.ToString();
            }
            catch
            {
                _syncPrimitiveObjectString = "Exception in ToString()";
            }

            // From here on, Key and SyncPrimitiveObject return the surrogate, so two traces of the
            // same lock still share one Key.
            _syncPrimitiveObject = syncPrimitiveSurrogateObject;

            return syncPrimitiveSurrogateObject;
        }

        public SyncPrimitiveUsageTrace CreateMultiData(SyncPrimitiveUsageTrace[] traces)
        {
            if (_multiDataKeys == null)
            {
                _multiDataKeys = new Dictionary<ArrayKey<SyncPrimitiveUsageTrace>, ArrayKey<SyncPrimitiveUsageTrace>>();
            }

            ArrayKey<SyncPrimitiveUsageTrace> key = new ArrayKey<SyncPrimitiveUsageTrace>(traces);
            ArrayKey<SyncPrimitiveUsageTrace> previousKey;
            // Equal trace arrays reuse one key instance, so multi-data nodes for the same set
            // compare as the same object.
            if (!_multiDataKeys.TryGetValue(key, out previousKey))
            {
                _multiDataKeys.Add(key, key);
            }

            else
            {
                key = previousKey;
            }

            // A null stack trace means the new instance starts with an empty key set and
            // enumerates nothing until something is merged into it.
            return new SyncPrimitiveUsageTrace(key, null, _stackTracesDictionary, true);
        }

        public bool IsMultiData 
        {
            get
            {
                return _isMultiData;
            }
        }

        public override string ToString()
        {
            // Falls back to the live object's type and text until OnSerializing has captured them.
            return
            "SyncPrimitiveUsageTrace={" +
               "_syncPrimitiveObject=" + PrettyPrinter.ToPrettyString(_syncPrimitiveObject) +
               ";_syncPrimitiveObjectTypeString=" + (_syncPrimitiveObjectTypeString ?? _syncPrimitiveObject.GetType().ToString()) +
               ";_syncPrimitiveObjectString=" + (_syncPrimitiveObjectString ?? _syncPrimitiveObject.ToString()) + 
            "}";
        }

        public string ToPrettyString()
        {
            string syncPrimitiveObjectTypeString = _syncPrimitiveObjectTypeString ?? _syncPrimitiveObject.GetType().ToString();

            string syncPrimitiveObjectString;
            try
            {
                // Calls ToString on the lock object, which may throw.
                syncPrimitiveObjectString = _syncPrimitiveObjectString ?? _syncPrimitiveObject.ToString();
            }
            catch
            {
                syncPrimitiveObjectString = "Exception in ToString()";
            }

            // When the text equals the type name, for example a plain object, the parenthesized
            // text is left out; a hash code of 43 then gives "System.Object=0x2B".
            if (!syncPrimitiveObjectTypeString.Equals(syncPrimitiveObjectString))
            {
                // The hash comes from the current object, which after OnSerializing is the
                // surrogate, so it identifies the surrogate and not the original lock.
                return string.Format(CultureInfo.InvariantCulture, "{0}=0x{1:X}({2})", syncPrimitiveObjectTypeString, RuntimeHelpers.GetHashCode(_syncPrimitiveObject), syncPrimitiveObjectString);
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}=0x{1:X}", syncPrimitiveObjectTypeString, RuntimeHelpers.GetHashCode(_syncPrimitiveObject));
            }
        }
    }
}
