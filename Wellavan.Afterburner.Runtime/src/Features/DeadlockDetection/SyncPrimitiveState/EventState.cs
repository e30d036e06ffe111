using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	/// <summary>
	/// An event can be set by any client, so leads are all live non-waiting clients.
	/// </summary>
	internal class EventState :
		SignalingPrimitiveStateBase
	{
		private readonly bool autoReset;
		private readonly string name;	// represents the name of the named synchronization primitive, if 'not' null

		public EventState(EventWaitHandle eventWaitHandle,
			bool initialState,
			bool autoReset,
			string name) :  base(eventWaitHandle)
		{
			_waitingThreadStates = new HashSet<ThreadState>();

			this.autoReset = autoReset;
			this.name = name;
		}

		/// <summary>
		/// Registers a thread as a possible signaller without marking it as waiting.
		/// </summary>
		public void SetLockingThread(ThreadState lockingThreadState)
		{
			// Not an error to call SetLockingThread() on the same ThreadState more than once

			ClientThreadInfo clientThreadInfo;
			if (!_clientThreadInfos.TryGetValue(lockingThreadState, out clientThreadInfo))
				_clientThreadInfos[lockingThreadState] = new ClientThreadInfo(lockingThreadState, null);
		}

		public override string OwnershipPhrase(ThreadState ownerThreadState)
		{
			return "which can be set";
		}

		public string Name
		{
			get { return name; }
		}

		public override string ToString()
		{
			return "EventState={" + base.ToString() + ";Name=" + name + "}";
		}

		protected override bool HasToWaitToAcquire(ThreadState waitingThreadState)
		{
			// If the WAITING thread is NOT alive, we can grant a lock
			if (!waitingThreadState.ThreadObject.IsAlive)
				return false;

			EventWaitHandle eventWaitHandle = (EventWaitHandle)SyncPrimitiveObject;
			// Probes without blocking; for an auto-reset event this consumes the signal.
			bool eventAlreadySet = eventWaitHandle.WaitOne(0);

			// Probing an auto-reset event resets it, so set it again

			if (autoReset && eventAlreadySet)
				eventWaitHandle.Set();

			return !eventAlreadySet;
		}
	}
}
