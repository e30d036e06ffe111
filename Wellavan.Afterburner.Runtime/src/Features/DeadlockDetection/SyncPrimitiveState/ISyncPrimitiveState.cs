namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	/// <summary>
	/// Bookkeeping of one synchronization primitive for the wait-for graph; every implementer is
	/// also a WaitForGraphNode.
	/// </summary>
	internal interface ISyncPrimitiveState
	{
		object SyncPrimitiveObject { get; }

		/// <summary>
		/// Returns whether the thread has to wait to acquire.
		/// </summary>
		bool SetWaitingThread(ThreadState waitingThreadState);
		void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace);
		/// <summary>
		/// A release count of -1 releases every nesting level and passes back how many there were.
		/// </summary>
		void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace);
		void SetTimedoutThread(ThreadState timedoutThreadState);

		string GetAcquisitionStackTrace(ThreadState threadState);
		string WaitPhrase();
		string OwnershipPhrase(ThreadState ownerThreadState);
	}

	/// <summary>
	/// What a ReaderWriterLock cookie was issued for.
	/// </summary>
	internal enum LockCookieType
	{
		Upgrade,
		Reader,
		Writer
	}
}
