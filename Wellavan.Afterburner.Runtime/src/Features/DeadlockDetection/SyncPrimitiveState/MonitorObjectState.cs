/*
 * Tracks a Monitor as a single-owner lock that accepts batched acquires and release-all while
 * keeping the reentrancy count consistent. Its wait state is created on first use.
 */
using System;
using System.Diagnostics;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	//
	// Represents a C# "Monitor" instance
	//
	internal class MonitorObjectState :
		CriticalSectionStateBase
	{
		private MonitorObjectWaitState _monitorObjectWaitState;

		public MonitorObjectState(object monitorObj)
			: base(monitorObj)
		{
		}

		public MonitorObjectWaitState WaitState
		{
			get
			{
				if (_monitorObjectWaitState == null)
					_monitorObjectWaitState = new MonitorObjectWaitState(this);

				return _monitorObjectWaitState;
			}
		}

		public override void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			// catch weird calls
			if (acquireCount < 1)
				throw new ArgumentException("Wrong value for \"acquireCount\": " + acquireCount);

			SetAcquiringThreadDefaultImpl(acquiringThreadState, acquisitionStackTrace);
			// Holds beyond the first are added on top: acquireCount 3 on a free monitor gives the
			// owner plus count 2.
			_reentrancyCount += (acquireCount - 1);
		}

		public override void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			// catch weird calls
			if (releaseCount != 1 && releaseCount != -1)
				throw new ArgumentException("Wrong value for \"releaseCount\": " + releaseCount);

			int actualReleaseCount = _reentrancyCount + ((_ownerThreadState == null) ? 0 : 1);

			// -1 means release everything. Zeroing the count first lets the default release clear
			// the owner in one step.
			if (releaseCount == -1)
				_reentrancyCount = 0;

			try
			{
				SetReleasingThreadDefaultImpl(releasingThreadState);
			}
			catch
			{
				// If the release is rejected, the owner is unchanged and this restores the
				// original count.
				_reentrancyCount = actualReleaseCount - ((_ownerThreadState == null) ? 0 : 1);
				throw;
			}

			// Tells the caller how many holds were dropped: all of them for -1 (owner with count 2
			// gives 3), otherwise one.
			releaseCount = (releaseCount == -1) ? actualReleaseCount : 1;
		}

		public override string ToString()
		{
			return "MonitorObjectState={" + base.ToString() + ";_monitorObjectWaitState=" + _monitorObjectWaitState + "}";
		}
	}
}
