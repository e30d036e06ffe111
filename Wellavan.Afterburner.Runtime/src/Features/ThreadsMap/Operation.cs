using System;

namespace Wellavan.Afterburner.Runtime.Features.ThreadsMap
{
    /// <summary>
    /// What a thread did to a shared object; a shared object accumulates them as flags.
    /// </summary>
    [Flags]
    public enum Operation
    {
        None = 0,
        AcquireRelease = 0x1,
        Wait = 0x2,
        Pulse = 0x4,
        PulseAll = 0x8,
        Release = 0x10,
        Set = 0x20,
        Reset = 0x40,
        Read = 0x80,
        Write = 0x100,
        Upgrade = 0x200,
        Downgrade = 0x400,
        WaitAll = 0x800,
        WaitAny = 0x1000,
        Construct = 0x2000,
        Start = 0x4000,
        Interrupt = 0x8000,
        Abort = 0x10000,
        Join = 0x20000,
        ThreadTouch = 0x40000,
        Mutex = 0x80000,
        Semaphore = 0x100000,
        Event = 0x200000,
        WaitHandle = 0x400000
    }
}
