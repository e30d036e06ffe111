/*
 * Reassembler features as bit flags, so they combine: DisposeMonitoring|ThreadsMap is 9.
 */
using System;

namespace Wellavan.Afterburner.Lib
{
    [Flags]
    public enum ReassemblerFeature
    {
        None = 0,
        DisposeMonitoring = 1,
        DeadlockDetection = 2,
        DeadlockPrediction = 4,
        ThreadsMap = 8
    }
}
