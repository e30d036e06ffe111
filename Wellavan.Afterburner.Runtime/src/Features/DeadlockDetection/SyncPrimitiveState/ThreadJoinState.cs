/*
 * Models Thread.Join as a lock owned by the joined thread for its whole life. The constructor
 * makes that thread the owner, so joiners wait, with a lead to it, until it dies.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	internal class ThreadJoinState : CriticalSectionStateBase
	{
		private readonly Thread _thread;

		public ThreadJoinState(ThreadState threadState) : base(threadState.ThreadObject)
		{
			_thread = threadState.ThreadObject;
			// Calls the base acquire directly because the override below ignores acquires. The
			// fixed text serves as the owner's stack trace in reports.
			base.SetAcquiringThread(threadState, 1, "   at thread termination");
		}

		public Thread Thread
		{
			get { return _thread; }
		}

		public override void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			// The joined thread is set as owner once, in the constructor
		}

		public override void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			throw new InvalidOperationException("ThreadJoinState does not support \"Release\" operation");
		}

		public override string WaitPhrase()
		{
			return "\"Join\" operation to complete";
		}

		public override string OwnershipPhrase(ThreadState ownerThreadState)
		{
			return "which happens";
		}

		public override string ToString()
		{
			return "ThreadJoinState={" + base.ToString() + "}";
		}

		protected override bool HasToWaitToAcquire(ThreadState waitingThreadState)
		{
			// If the WAITING thread is NOT alive, we can grant a lock
			if (!waitingThreadState.ThreadObject.IsAlive)
				return false;

			// A join blocks only while the joined thread is alive; once it ends, every live joiner
			// is free.
			return (_ownerThreadState != null && _ownerThreadState.ThreadObject.IsAlive == true);
		}
	}
}
