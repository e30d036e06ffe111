using System.Diagnostics;
using System.Collections.Generic;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	//
	// Generic with respect to the ReaderWriterLockSlim ("ReaderWriterLockSlimT")
	//
	internal class UpgradeLockSlimState<ReaderWriterLockSlimT> :
		CriticalSectionStateBase
		where ReaderWriterLockSlimT : class
	{
		/// <summary>
		/// The read-lock state is shared with the write and upgrade states, so all three see the
		/// same reader owners.
		/// </summary>
		private readonly ReadLockSlimState<ReaderWriterLockSlimT> _readState;

		public UpgradeLockSlimState(ReadLockSlimState<ReaderWriterLockSlimT> readState)
			: base(readState.SyncPrimitiveObject)
		{
			_readState = readState;
		}

		/// <summary>
		/// Called for any thread in a wait chain through this slot, so it may be the upgrade owner,
		/// the writer or one of the readers.
		/// </summary>
		public override string GetAcquisitionStackTrace(ThreadState threadState)
		{
			// Is this thread the owner of the Upgrade slot ?

			if (_ownerThreadState == threadState)
				return _acquisitionStackTrace;

			// -----------------------------------------------
			// Is this thread a cause of someone else's wait?
			// -----------------------------------------------

			// Is this thread the owner of the Write slot ?

			if (_readState.WriteState.OwnerThreadState == threadState)
				return _readState.WriteState.GetOwnerAcquisitionStackTrace(threadState);

			// Throws if the thread is none of the three owners.
			return _readState.GetOwnerAcquisitionStackTrace(threadState);
		}

		public override string WaitPhrase()
		{
			// Waiting writers are named because they also make new upgraders wait.
			string waitPhrase = "upgradable reader lock of " + PrettyPrinter.ToPrettyString(SyncPrimitiveObject);

			if (_readState.WriteState.IsWaitedOn())
				waitPhrase += " with waiting writers";

			return waitPhrase;
		}

		public override string OwnershipPhrase(ThreadState ownerThreadState)
		{
			return _readState.OwnershipPhrase(ownerThreadState);
		}

		/// <summary>
		/// True while any thread holds the upgrade slot.
		/// </summary>
		public bool IsOccupied()
		{
			return _ownerThreadState != null;
		}

		public ThreadState OwnerThreadState
		{
			get { return _ownerThreadState; }
		}

		/// <summary>
		/// Returns a new list each time, holding zero or one node.
		/// </summary>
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
		/// Skips this class's fallbacks and applies the base owner check, so it throws unless the
		/// thread owns the upgrade slot.
		/// </summary>
		public string GetOwnerAcquisitionStackTrace(ThreadState threadState)
		{
			return base.GetAcquisitionStackTrace(threadState);
		}

		public override string ToString()
		{
			return "UpgradeLockSlimState={" + base.ToString() + "}";
		}

		/// <summary>
		/// Order matters: a thread that already holds the write, upgrade or read slot never waits
		/// here, and only after those checks do a writer, waiting writers or another upgrader block
		/// it.
		/// </summary>
		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			ThreadState upgraderThreadState = (ThreadState)arrivalNode;

			// Does the UPGRADER own the write lock?
			if (_readState.WriteState.OwnerThreadState == upgraderThreadState)
				return new List<WaitForGraphNode>();

			// Is the UPGRADER the current owner?
			if (OwnerThreadState == upgraderThreadState)
				return new List<WaitForGraphNode>();

			if (_readState.IsOwner(upgraderThreadState))
				return new List<WaitForGraphNode>();

			// Is the WRITER the current owner?
			if (_readState.WriteState.IsOccupied())
				return _readState.WriteState.OwnerNodes;

			// are there waiting WRITERS, forcing us to WAIT?
			if (_readState.WriteState.IsWaitedOn())
				return _readState.OwnerReaderAndUpgraderNodes;

			// Is another UPGRADER the current owner?
			if (IsOccupied())
				return OwnerNodes;

			return new List<WaitForGraphNode>();
		}

		/// <summary>
		/// A dead thread is granted the lock, so it never counts as a blocker.
		/// </summary>
		protected override bool HasToWaitToAcquire(ThreadState upgraderThreadState)
		{
			// If the UPGRADER thread is NOT alive, we can grant a lock
			if (!upgraderThreadState.ThreadObject.IsAlive)
				return false;

			// If we have no leads from the "arrivalNode", it means that that is not stuck in a WAIT for any semaphor
			// Therefore, the UPGRADER thread can go ahead and acquire the lock

			return GetLeads(upgraderThreadState).Count > 0;
		}
	}
}
