using System;
using System.Collections.Generic;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	/// <summary>
	/// The writer side of a ReaderWriterLock; it shares the reader owners with its ReadLockState.
	/// </summary>
	internal class WriteLockState : CriticalSectionStateBase
	{
		private readonly ReadLockState _readState;
		/// <summary>
		/// Writers still blocked: incremented on each wait, decremented on acquire or timeout.
		/// </summary>
		private int _waitingWritersCount;

		public WriteLockState(ReadLockState readState)
			: base(readState.SyncPrimitiveObject)
		{
			_readState = readState;
		}

		public override bool SetWaitingThread(ThreadState writerThreadState)
		{
			bool hasToWait = base.SetWaitingThread(writerThreadState);
			_waitingWritersCount++;
			return hasToWait;
		}

		/// <summary>
		/// A count above 1 restores several nesting levels at once (RestoreLock).
		/// </summary>
		public override void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			if (acquireCount < 1)
				throw new ArgumentException("Wrong value for \"acquireCount\": " + acquireCount);

			SetAcquiringThreadDefaultImpl(acquiringThreadState, acquisitionStackTrace);
			_reentrancyCount += (acquireCount - 1);
			_waitingWritersCount--;
		}

		/// <summary>
		/// -1 (ReleaseLock, DowngradeFromWriterLock) releases every level and passes back how many.
		/// </summary>
		public override void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			if (releaseCount != 1 && releaseCount != -1)
				throw new ArgumentException("Wrong value for \"releaseCount\": " + releaseCount);

			int actualReleaseCount = _reentrancyCount + ((_ownerThreadState == null) ? 0 : 1);
			if (releaseCount == -1)
				_reentrancyCount = 0;

			try
			{
				SetReleasingThreadDefaultImpl(releasingThreadState);
			}
			catch
			{
				_reentrancyCount = actualReleaseCount - ((_ownerThreadState == null) ? 0 : 1);
				throw;
			}

			releaseCount = (releaseCount == -1) ? actualReleaseCount : 1;
		}

		public override void SetTimedoutThread(ThreadState timedoutThreadState)
		{
			base.SetTimedoutThread(timedoutThreadState);
			_waitingWritersCount--;
		}

		public override string GetAcquisitionStackTrace(ThreadState threadState)
		{
			if (_ownerThreadState == threadState)
				return _acquisitionStackTrace;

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

		public bool IsWaitedOn()
		{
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

		public string GetOwnerAcquisitionStackTrace(ThreadState threadState)
		{
			return base.GetAcquisitionStackTrace(threadState);
		}

		public override string ToString()
		{
			return "WriteLockState={" + base.ToString() + ";_waitingWritersCount=" + _waitingWritersCount + "}";
		}

		/// <summary>
		/// A writer waits for the owning writer, else for every reader (itself included: a reader
		/// asking for the writer lock blocks on its own read lock).
		/// </summary>
		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			ThreadState writerThreadState = (ThreadState)arrivalNode;

			if (OwnerThreadState == writerThreadState)
				return new List<WaitForGraphNode>();

			if (IsOccupied())
				return OwnerNodes;

			return new List<WaitForGraphNode>(_readState.OwnerNodes);
		}

		protected override bool HasToWaitToAcquire(ThreadState writerThreadState)
		{
			if (!writerThreadState.ThreadObject.IsAlive)
				return false;

			return GetLeads(writerThreadState).Count > 0;
		}
	}
}
