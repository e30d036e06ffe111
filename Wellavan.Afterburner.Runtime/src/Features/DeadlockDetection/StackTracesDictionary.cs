/*
 * Interns stack trace strings as small integers while recording, handing out keys 0, 1, 2 in order
 * of first appearance, so Add("A"), Add("B"), Add("A") return 0, 1, 0. Before serialization it
 * builds the reverse key-to-text map, which is the only map written out. After deserialization
 * only Get works and Add throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    [Serializable]
    internal class StackTracesDictionary
    {
        [NonSerialized]
        private readonly Dictionary<string, int> _stackTraceToKeyMap = new Dictionary<string, int>();

        private bool _deserialized;
        [NonSerialized]
        private int _nextKey;

        private Dictionary<int, string> _keyToStackTraceMap;

        public int Add(string stackTrace)
        {
            // This check comes first because the string-to-key map is not serialized and is not
            // rebuilt after deserialization.
            if (_deserialized)
                throw new Exception("StackTracesDictionary.Add cannot be called on a deserialized object");

            int result;
            if (!this._stackTraceToKeyMap.TryGetValue(stackTrace, out result))
            {
                result = _nextKey++;
                _stackTraceToKeyMap[stackTrace] = result;
            }
            return result;
        }

        public string Get(int key)
        {
            if (!_deserialized)
                throw new Exception("StackTracesDictionary.Get cannot be called on an unserialized object");

            return _keyToStackTraceMap[key];
        }

        [OnSerializing]
        internal void OnSerializing(StreamingContext context)
        {
            _keyToStackTraceMap = new Dictionary<int, string>();
            foreach (KeyValuePair<string, int> kvp in _stackTraceToKeyMap)
                _keyToStackTraceMap[kvp.Value] = kvp.Key;
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            _deserialized = true;
        }
    }
}
