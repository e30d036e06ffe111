using System;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    /// <summary>
    /// Kinds of a thread as flags; 0 means "not determined yet", None that no kind applies.
    /// </summary>
    [Flags]
    public enum ThreadType
    {
        None = 0x1,
        Constructed = 0x2,
        GUI = 0x4,
        Pool = 0x8,
        GC = 0x10,
        Background = 0x20
    }
}
