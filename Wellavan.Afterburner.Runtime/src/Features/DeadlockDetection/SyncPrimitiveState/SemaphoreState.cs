using System;
using System.Threading;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	/// <summary>
	/// A semaphore has no owner: any client may release it, so leads are all live non-waiting
	/// clients, as for an event.
	/// </summary>
	internal class SemaphoreState :
		SignalingPrimitiveStateBase
	{
		private readonly int _initialCount;
		private readonly int _maximumCount;
		private readonly string _name;	// name of the named semaphore, or null

		public SemaphoreState(Semaphore semaphore, int initialCount, int maximumCount, string name)
			: base(semaphore)
		{
			_waitingThreadStates = new HashSet<ThreadState>();

			_initialCount = initialCount;
			_maximumCount = maximumCount;
			_name = name;
		}

		/// <summary>
		/// Release(n) frees n counts at once.
		/// </summary>
		public override void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			if (releaseCount < 1)
				throw new ArgumentException("Wrong value for \"releaseCount\": " + releaseCount);

			SetReleasingThreadDefaultImpl(releasingThreadState, releaseStackTrace);
		}

		public override string OwnershipPhrase(ThreadState ownerThreadState)
		{
			return "which can be released";
		}

		public override string ToString()
		{
			return "SemaphoreState={" + base.ToString() + ";Name=" + _name + ";InitialCount=" + _initialCount + ";MaximumCount=" + _maximumCount + "}";
		}

		protected override bool HasToWaitToAcquire(ThreadState waitingThreadState)
		{
			// If the WAITING thread is NOT alive, we can grant a lock
			if (!waitingThreadState.ThreadObject.IsAlive)
				return false;

			Semaphore semaphore = (Semaphore)SyncPrimitiveObject;
			// Probes without blocking; a count taken by the probe is given back at once.
			bool countAvailable = semaphore.WaitOne(0);
			if (countAvailable)
				semaphore.Release();

			return !countAvailable;
		}
	}
}
