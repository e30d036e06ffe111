using System.Diagnostics;
using System.Collections.Generic;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	//
	// Generic with respect to the ReaderWriterLockSlim ("ReaderWriterLockSlimT")
	//
	internal class WriteLockSlimState<ReaderWriterLockSlimT> :
		CriticalSectionStateBase
		where ReaderWriterLockSlimT : class
	{
		/// <summary>
		/// Shared with the upgrade state, which reads the same reader owners.
		/// </summary>
		private readonly ReadLockSlimState<ReaderWriterLockSlimT> _readState;
		/// <summary>
		/// Incremented on each wait and decremented on acquire or timeout, so it counts writers
		/// still blocked.
		/// </summary>
		private int _waitingWritersCount;

		public WriteLockSlimState(ReadLockSlimState<ReaderWriterLockSlimT> readState)
			: base(readState.SyncPrimitiveObject)
		{
			_readState = readState;
		}

		/// <summary>
		/// The base records no waiter here, so only the counter tracks waiting writers.
		/// </summary>
		public override bool SetWaitingThread(ThreadState writerThreadState)
		{
			bool hasToWait = base.SetWaitingThread(writerThreadState);
			_waitingWritersCount++;
			return hasToWait;
		}

		/// <summary>
		/// A re-entrant acquire also decrements the counter, so every acquire needs a matching
		/// earlier wait.
		/// </summary>
		public override void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			base.SetAcquiringThread(acquiringThreadState, acquireCount, acquisitionStackTrace);

			// one writer less is waiting
			_waitingWritersCount--;
		}

		public override void SetTimedoutThread(ThreadState timedoutThreadState)
		{
			// record that the thread has timed out
			base.SetTimedoutThread(timedoutThreadState);

			// one writer less is waiting
			_waitingWritersCount--;
		}

		public override string GetAcquisitionStackTrace(ThreadState threadState)
		{
			// Is this thread the owner of the Write slot ?

			if (_ownerThreadState == threadState)
				return _acquisitionStackTrace;

			// -----------------------------------------------
			// Is this thread a cause of someone else's wait?
			// -----------------------------------------------

			// Is this thread the owner of the Upgrade slot ?

			if (_readState.UpgradeState.OwnerThreadState == threadState)
				return _readState.UpgradeState.GetOwnerAcquisitionStackTrace(threadState);

			return _readState.GetOwnerAcquisitionStackTrace(threadState);
		}

		public override string WaitPhrase()
		{
			return "writer lock of " + PrettyPrinter.ToPrettyString(SyncPrimitiveObject);
		}

		public override string OwnershipPhrase(ThreadState ownerThreadState)
		{
			return _readState.OwnershipPhrase(ownerThreadState);
		}

		public bool IsOccupied()
		{
			return _ownerThreadState != null;
		}

		/// <summary>
		/// Once a writer owns the lock, waiting writers no longer count as waited-on.
		/// </summary>
		public bool IsWaitedOn()
		{
			// 'true' if the writer has not yet acquired the lock, but there is a non-zero count of waiting writers
			return _ownerThreadState == null && _waitingWritersCount > 0;
		}

		public ThreadState OwnerThreadState
		{
			get { return _ownerThreadState; }
		}

		public ICollection<WaitForGraphNode> OwnerNodes
		{
			get
			{
				if (_ownerThreadState == null)
					return new List<WaitForGraphNode>();

				return new List<WaitForGraphNode> { _ownerThreadState };
			}
		}

		/// <summary>
		/// Uses the base owner check, so it throws unless the thread owns the write slot.
		/// </summary>
		public string GetOwnerAcquisitionStackTrace(ThreadState threadState)
		{
			return base.GetAcquisitionStackTrace(threadState);
		}

		public override string ToString()
		{
			return "WriteLockSlimState={" + base.ToString() + ";_waitingWritersCount=" + _waitingWritersCount + "}";
		}

		/// <summary>
		/// An upgrader turning into a writer waits only for the readers, not for itself as
		/// upgrader.
		/// </summary>
		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			ThreadState writerThreadState = (ThreadState)arrivalNode;

			// Writer shouldn't be waiting for itself
			// This happens when we wait to acquire a lock reenterantly
			if (OwnerThreadState == writerThreadState)
				return new List<WaitForGraphNode>();

			// An upgrader upgrading to writer has to wait for the readers to leave
			if (_readState.UpgradeState.OwnerThreadState == writerThreadState)
				return _readState.OwnerNodes;

			// A thread holding a read lock doesn't wait here
			if (_readState.IsOwner(writerThreadState))
				return new List<WaitForGraphNode>();

			// Otherwise lets see if the lock is occupied
			if (IsOccupied())
				return OwnerNodes;

			// Otherwise the writer waits for the current readers and upgrader

			return _readState.OwnerReaderAndUpgraderNodes;
		}

		/// <summary>
		/// A dead writer is never reported as blocked.
		/// </summary>
		protected override bool HasToWaitToAcquire(ThreadState writerThreadState)
		{
			// If the WRITER thread is NOT alive, we can grant a lock
			if (!writerThreadState.ThreadObject.IsAlive)
				return false;

			// If we have no leads from the "arrivalNode", it means that that is not stuck in a WAIT for any semaphor
			// Therefore, the WRITER thread can go ahead and acquire the lock

			return GetLeads(writerThreadState).Count > 0;
		}
	}
}
