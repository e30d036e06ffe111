/*
 * Carries three immutable flags read by DeadlockDetector: detection gates wait-graph tracking,
 * prediction gates lock-order recording, and the optimized flag moves cycle checks from every wait
 * registration to one-second polling.
 */
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    public class DeadlockDetectorOptions
    {
        public readonly bool DeadlockDetectionEnabled;        
        public readonly bool DeadlockPredictionEnabled;
        public readonly bool DeadlockDetectionOptimized;
        
        public DeadlockDetectorOptions(bool deadlockDetectionEnabled, bool deadlockPredictionEnabled, bool deadlockDetectionOptimized)
        {
            DeadlockDetectionEnabled = deadlockDetectionEnabled;
            DeadlockPredictionEnabled = deadlockPredictionEnabled;
            DeadlockDetectionOptimized = deadlockDetectionOptimized;
        }
    }    
}
