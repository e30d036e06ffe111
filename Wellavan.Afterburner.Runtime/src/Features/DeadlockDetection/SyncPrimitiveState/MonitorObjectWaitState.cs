using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	//
	// Represents a C# "Monitor.Wait" on a monitor object
	//
	internal class MonitorObjectWaitState :
		SignalingPrimitiveStateBase
	{
		/// <summary>
		/// Shares the monitor object, so reports name the same object.
		/// </summary>
		public MonitorObjectWaitState(MonitorObjectState monitorObjectState) :
			base(monitorObjectState.SyncPrimitiveObject)
		{
			// kept in arrival order, so that "Pulse" can dequeue the first waiting thread
			_waitingThreadStates = new List<ThreadState>();
		}

		/// <summary>
		/// Leaving a wait restores the monitor through MonitorObjectState instead.
		/// </summary>
		public override void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			// there is no "acquire" for a monitor object - after exiting the WaitSection, a client gets ALL its reentrancyCounts back
			throw new InvalidOperationException("MonitorObjectWaitState does not support \"Acquire\" operation");
		}

		public override string OwnershipPhrase(ThreadState ownerThreadState)
		{
			return "which can be pulsed";
		}

		//
		// The first thread waiting on this object is released because some other client called Monitor.Pulse on this
		//
		public ThreadState DequeueFirstWaitingThread()
		{
			if (_waitingThreadStates.Count > 0)
			{
				// Safe cast because this class always stores a List.
				IList<ThreadState> waitQueue = (IList<ThreadState>)_waitingThreadStates;
				ThreadState threadState = waitQueue[0];
				waitQueue.RemoveAt(0);
				return threadState;
			}

			// Null means Pulse found no waiting thread.
			return null;
		}

		//
		// All those threads who were waiting on this are now released because some other client called Monitor.PulseAll on this
		//
		public ICollection<ThreadState> DequeueAllWaitingThreads()
		{
			// Hands over the old list and starts a new empty one, so callers get all released
			// threads.
			ICollection<ThreadState> waitedThreadStates = _waitingThreadStates;
			_waitingThreadStates = new List<ThreadState>();
			return waitedThreadStates;
		}

		/// <summary>
		/// Any live thread in Wait stays blocked until pulsed; a dead one is never blocked.
		/// </summary>
		protected override bool HasToWaitToAcquire(ThreadState waitingThreadState)
		{
			return waitingThreadState.ThreadObject.IsAlive;
		}
	}
}
