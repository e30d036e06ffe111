/*
 * Records every distinct stack trace at which one lock object was used, keeping the traces as
 * integer keys into a shared StackTracesDictionary rather than as strings. Traces for the same
 * lock are combined with Merge and grouped by KeyFunc before they are serialized. OnSerializing
 * swaps the live lock object for a plain surrogate and captures its type and ToString text, so the
 * lock itself is never written out. After deserialization the trace is read-only, and enumerating
 * it turns each key back into text; this works only once the dictionary has been deserialized too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Wellavan.Afterburner.Runtime.Forest;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    [Serializable]
    internal class CSUsageTrace : IEnumerable<string>, ISerializableForestNodeData<object>
    {
        [NonSerialized]
        private static Dictionary<object, object> _csSurrogateObjectMap;
        private bool _deserialized;
        private object _csObject;
        private string _csObjectTypeString;
        private string _csObjectString;
        private readonly HashSet<int> _stackTracesKeys = new HashSet<int>();
        private readonly StackTracesDictionary _stackTracesDictionary;

        public object CSObject {
            get { return _csObject; }
        }

        public CSUsageTrace(object csObject, string stackTrace, StackTracesDictionary stackTracesDictionary)
        {
            // A null lock object leaves the trace with no keys and no dictionary, so enumerating
            // it yields nothing.
            if (csObject == null) return;

            _csObject = csObject;
            _stackTracesDictionary = stackTracesDictionary;
            int stackTraceKey = _stackTracesDictionary.Add(stackTrace);
            _stackTracesKeys.Add(stackTraceKey);
        }

        public static object KeyFunc(CSUsageTrace trace)
        {
            return trace._csObject;
        }

        public void Merge(CSUsageTrace otherCSUSageTrace)
        {
            if (_deserialized)
                throw new Exception("CSUsageTrace.Merge cannot be called on a deserialized object");

            // Equal stack traces get equal keys from one dictionary, so the union drops repeats
            // without comparing strings.
            _stackTracesKeys.UnionWith(otherCSUSageTrace._stackTracesKeys);
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            _deserialized = true;
        }

        public override string ToString()
        {
            return "CSUsageTrace={" +
                string.Format(CultureInfo.InvariantCulture,
                    "_deserialized={0};_csObject={1};_csObjectTypeString={2};_csObjectString={3}",
                    _deserialized,
                    PrettyPrinter.ToPrettyString(_csObject),
                    _csObjectTypeString,
                    _csObjectString)
                + "}";
        }

        public string ToPrettyString()
        {
            // Once serialized, the captured strings are used; before that, the live object's type
            // and ToString are read. The hash is the identity hash, so an object whose type and
            // text are both System.Object with identity hash 43 prints as System.Object=0x2B.
            string prefix = _csObjectTypeString ?? _csObject.GetType().ToString();
            string suffix;
            try
            {
                suffix = _csObjectString ?? _csObject.ToString();
            }
            catch
            {
                suffix = "Exception in ToString()";
            }

            if (!prefix.Equals(suffix))
            {
                return string.Format(CultureInfo.InvariantCulture,
                                     "{0}=0x{1:X}({2})", prefix, RuntimeHelpers.GetHashCode(_csObject), suffix);
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture,
                                     "{0}=0x{1:X}", prefix, RuntimeHelpers.GetHashCode(_csObject));
            }
        }

        public IEnumerator<String> GetEnumerator()
        {
            foreach (int key in _stackTracesKeys)
            {
                // Get throws unless the dictionary has been deserialized, so only a deserialized
                // trace can be enumerated.
                yield return _stackTracesDictionary.Get(key);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public object OnSerializing()
        {
            if (_deserialized)
                throw new Exception("CSUsageTrace.OnSerializing cannot be called on a deserialized object");

            if (_csSurrogateObjectMap == null)
                _csSurrogateObjectMap = new Dictionary<object, object>();

            object csObjectSurrogate;
            if (!_csSurrogateObjectMap.TryGetValue(_csObject, out csObjectSurrogate))
            {
                // Create surrogate object to be serialized in place of _csObject
                csObjectSurrogate = new object();
                _csSurrogateObjectMap[_csObject] = csObjectSurrogate;
            }

            // The type and text are captured now because after the swap below only the surrogate
            // remains to be described.
            _csObjectTypeString = _csObject.GetType().ToString();
            try
            {
                // The lock object's ToString is user code and may throw, as in ToPrettyString.
                _csObjectString = _csObject.ToString();
            }
            catch
            {
                _csObjectString = "Exception in ToString()";
            }

            // Replace the CSObject with its surrogate before it gets serialized
            _csObject = csObjectSurrogate;
            return _csObject;    // Used as the key in the child nodes when building the forest
        }
    }
}
