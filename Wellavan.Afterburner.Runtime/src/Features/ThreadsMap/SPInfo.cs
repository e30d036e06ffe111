/*
 * Pairs a synchronization primitive object with its SPType. With no Equals or GetHashCode
 * override, two SPInfo instances are distinct dictionary keys even for the same primitive.
 */
using Wellavan.Afterburner.Runtime.Forest;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    /// <summary>
    ///     A helper object of ThreadsMap feature
    /// </summary>
    internal class SPInfo
    {
        public readonly SPType SyncPrimitiveType;

        public readonly object SyncPrimitive;

        public SPInfo(object syncPrimitive, SPType syncPrimitiveType)
        {
            SyncPrimitive = syncPrimitive;
            SyncPrimitiveType = syncPrimitiveType;
        }
    }
}
