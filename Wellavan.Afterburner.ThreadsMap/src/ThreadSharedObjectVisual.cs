/*
 * Represents a shared object of a thread inside a class visual. It passes true as the base
 * constructor's third argument and adds no behavior of its own.
 */
using GraphVizNet;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class ThreadSharedObjectVisual : SharedObjectVisual
    {
        public ThreadSharedObjectVisual(ClassVisual classVisual, ThreadSharedObjectState threadSharedObjectState)
            : base(classVisual, threadSharedObjectState, true)
        {
        }
    }
}
