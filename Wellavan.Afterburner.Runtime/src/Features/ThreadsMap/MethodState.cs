/*
 * Serializable class with no fields or behavior of its own.
 */
using System;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    [Serializable]
    class MethodState
    {
        public MethodState()
        {
        }
    }
}
