namespace Wellavan.Afterburner.Runtime
{
    /// <summary>
    /// Features chosen for an instrumented assembly; the reassembler's IL builds one instance per
    /// assembly and passes it to every entry. The optimized flag is taken but not used here.
    /// </summary>
    public class AfterburnerOptions
    {
        public AfterburnerOptions(bool deadlockDetectionEnabled, bool deadlockPredictionEnabled, bool threadsMapEnabled, bool deadlockDetectionStacks, bool deadlockDetectionOptimized)
        {
            DeadlockDetectionEnabled = deadlockDetectionEnabled;
            DeadlockPredictionEnabled = deadlockPredictionEnabled;
            ThreadsMapEnabled = threadsMapEnabled;
            DeadlockDetectionStacks = deadlockDetectionStacks;
        }

        public bool DeadlockDetectionEnabled { get; private set; }
        public bool DeadlockPredictionEnabled { get; private set; }
        public bool ThreadsMapEnabled { get; private set; }
        public bool DeadlockDetectionStacks { get; private set; }
    }
}
