/*
 * Turns stack-trace strings into small integer keys while recording, and turns keys back into
 * strings after a serialization round trip. Add works only on the live object and Get only on a
 * deserialized one. OnSerializing builds the key-to-string map, which is the only map that is
 * written out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockPrediction
{
    [Serializable]
    internal class StackTracesDictionary
    {

        /// <summary>
        /// Not serialized, so it is empty after deserialization, which is why Add is refused there.
        /// </summary>
        [NonSerialized]
        private readonly Dictionary<string, int> _stackTraceToKeyMap = new Dictionary<string, int>();

        /// <summary>
        /// Serialized as false because it is only set in OnDeserialized, which marks the copy read
        /// back from the stream.
        /// </summary>
        private bool _deserialized = false;
        [NonSerialized]
        private int _nextKey = 0;
        private Dictionary<int, string> _keyToStackTraceMap = null;

        /// <summary>
        /// Equal strings share a key. For example, adding "a", "b", "a" returns 0, 1, 0.
        /// </summary>
        public int Add(string stackTrace)
        {
            if (_deserialized)
            {
                throw new Exception("StackTracesDictionary.Add cannot be called on a deserialized object");
            }

            int stackTraceKey;
            if (!_stackTraceToKeyMap.TryGetValue(stackTrace, out stackTraceKey))
            {
                stackTraceKey = _nextKey++;
                _stackTraceToKeyMap.Add(stackTrace, stackTraceKey);
            }
            return stackTraceKey;
        }

        public string Get(int key)
        {
            if (!_deserialized)
            {
                throw new Exception("StackTracesDictionary.Get cannot be called on an unserialized object");
            }

            // Throws KeyNotFoundException for a key that was never added.
            return _keyToStackTraceMap[key];
        }

        [OnSerializing]
        internal void OnSerializing(StreamingContext context)
        {
            // Rebuilt on each serialization, so it reflects every Add made up to that point.
            _keyToStackTraceMap = new Dictionary<int, string>();
            foreach (KeyValuePair<string, int> pair in _stackTraceToKeyMap)
            {
                _keyToStackTraceMap.Add(pair.Value, pair.Key);
            }
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            _deserialized = true;
        }
    }
}
