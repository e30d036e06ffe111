/*
 * Holds one read-only object reference, exposed as IPCObject.
 */
namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    internal class IPCInfo
    {
        public readonly object IPCObject;
    }
}
