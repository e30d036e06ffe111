/*
 * Holds one client thread's record for a lock: the thread, its latest acquisition stack trace and
 * a reentrancy count.
 */
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	internal class ClientThreadInfo
	{
		public readonly ThreadState ClientThread;

		public ClientThreadInfo(ThreadState clientThread, string acquisitionStackTrace)
		{
			ClientThread = clientThread;
			AcquisitionStackTrace = acquisitionStackTrace;
		}

		public string AcquisitionStackTrace { get; set; }
		/// <summary>
		/// Counts holds beyond the first, so 0 means the thread holds the lock once.
		/// </summary>
		public int ReentrancyCount { get; set; }

		public override string ToString()
		{
			return "ClientThreadInfo={ClientThread=" + PrettyPrinter.ToPrettyString(ClientThread.ThreadObject) + ";ReentrancyCount=" + ReentrancyCount + "}";
		}
	}
}
