using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	/// <summary>
	/// Base for primitives that any live thread may signal, so a waiter depends on all of them
	/// rather than on a single owner.
	/// </summary>
	internal abstract class SignalingPrimitiveStateBase :
		WaitForGraphNode,
		ISyncPrimitiveState
	{
		//
		// Keep track of the clients who have asked or are asking for the lock.
		// MUST NOT BE private
		//
		protected readonly Dictionary<ThreadState, ClientThreadInfo> _clientThreadInfos =
			new Dictionary<ThreadState, ClientThreadInfo>();

		//
		// Keep track of the threads who are waiting for this to get acquired, i.e.
		// those threads who have issued a ManualResetEvent.WaitOne with the lock still occupied.
		// MUST NOT BE private
		//
		protected ICollection<ThreadState> _waitingThreadStates;

		protected SignalingPrimitiveStateBase(object syncPrimitiveObject)
		{
			SyncPrimitiveObject = syncPrimitiveObject;
			// Waiting for any one signaller is enough, unlike the owner-based states.
			WaitingForAll = false;
		}

		public object SyncPrimitiveObject { get; private set; }

		public abstract string OwnershipPhrase(ThreadState ownerThreadState);

		/// <summary>
		/// Records the thread as a client even before it acquires, since any client may later
		/// signal the object.
		/// </summary>
		public virtual bool SetWaitingThread(ThreadState waitingThreadState)
		{
			ClientThreadInfo clientThreadInfo;
			// keep track of the client which tried to acquire this semaphor or mutex or the like
			if (!_clientThreadInfos.TryGetValue(waitingThreadState, out clientThreadInfo))
				_clientThreadInfos[waitingThreadState] = new ClientThreadInfo(waitingThreadState, null);

			// keep track of the thread which wants to acquire the semaphor
			_waitingThreadStates.Add(waitingThreadState);

			// The thread is added to the waiting set whether or not it has to wait; acquire or
			// timeout removes it.
			return HasToWaitToAcquire(waitingThreadState);
		}

		public virtual void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			// catch weird calls
			if (acquireCount != 1)
				throw new System.ArgumentException("Wrong value for \"acquireCount\": " + acquireCount);

			SetAcquiringThreadDefaultImpl(acquiringThreadState, acquisitionStackTrace);
		}

		public virtual void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			// catch weird calls
			if (releaseCount != 1)
				throw new System.ArgumentException("Wrong value for \"releaseCount\": " + releaseCount);

			SetReleasingThreadDefaultImpl(releasingThreadState, releaseStackTrace);
		}

		public virtual void SetTimedoutThread(ThreadState timedoutThreadState)
		{
			// the thread is no longer waiting
			_waitingThreadStates.Remove(timedoutThreadState);
		}

		/// <summary>
		/// Throws if the thread never touched this object.
		/// </summary>
		public virtual string GetAcquisitionStackTrace(ThreadState threadState)
		{
			return _clientThreadInfos[threadState].AcquisitionStackTrace;
		}

		public virtual string WaitPhrase()
		{
			return PrettyPrinter.ToPrettyString(SyncPrimitiveObject);
		}

		public override string ToString()
		{
			string s = GetType().Name + "={SyncPrimitiveObject=" + PrettyPrinter.ToPrettyString(SyncPrimitiveObject) + ";_clientThreadInfos=";

			if (_clientThreadInfos.Count == 0)
			{
				s += "null";
			}
			else
			{
				s += "\r\n";
				foreach (KeyValuePair<ThreadState, ClientThreadInfo> pair in _clientThreadInfos)
					s += pair.Value + "\r\n";
			}

			s += ";_waitingThreadStates=";
			if (_waitingThreadStates.Count == 0)
			{
				s += "null";
			}
			else
			{
				s += "\r\n";
				foreach (ThreadState threadState in _waitingThreadStates)
					s += PrettyPrinter.ToPrettyString(threadState.ThreadObject) + "\r\n";
			}

			s += "}";

			return s;
		}

		/// <summary>
		/// A dead end is a wait that no live thread can end, because every client is dead or is
		/// waiting here too.
		/// </summary>
		public override bool IsDeadEnd(WaitForGraphNode arrivalNode, StringBuilder report)
		{
			// If we don't have to wait, we can't be stuck. Therefore not Dead End
			if (!HasToWaitToAcquire((ThreadState)arrivalNode))
				return false;

			// dead threads that have touched this object
			HashSet<ThreadState> deadClientThreadStates = new HashSet<ThreadState>();

			// check each "thread" that has ever touched this waitable object
			// A live thread that is not waiting on us may still signal us, so we are not a dead end.
			foreach (ThreadState threadState in _clientThreadInfos.Keys)
			{
				// if the thread looks alive yet it has issued a 'waitOne'
				// then look onto the next thread that may have touched us
				if (threadState.ThreadObject.IsAlive)
				{
					if (_waitingThreadStates.Contains(threadState))
						continue;
					// A live client that is not waiting may still signal, so the wait can end.
					return false;
				}

				// If we got here, it means that "threadState.Thread" has touched us but is down;
				// it is collected and the loop goes on, since a live client that is not waiting
				// may still come later.
				deadClientThreadStates.Add(threadState);
			}

			// Reaching here with a report means every live client was waiting, so it is a dead
			// end; without one, only once a client has died, since a waiter whose signaller has
			// not touched this object yet looks the same.
			if (report != null)
			{
				report.Append(WaitForGraphTraverser.CreateDeadEndReport(
					this,
					_waitingThreadStates,
					deadClientThreadStates));

				return true;
			}

			return deadClientThreadStates.Count > 0;
		}

		/// <summary>
		/// Leads are the live clients not waiting here, any of which may signal.
		/// </summary>
		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			// If we don't have to wait, we can't be stuck. Therefore no leads
			if (!HasToWaitToAcquire((ThreadState)arrivalNode))
				return new List<WaitForGraphNode>();

			HashSet<WaitForGraphNode> waitList = new HashSet<WaitForGraphNode>();

			// check each "thread" that has ever touched this waitable object
			foreach (ThreadState threadState in _clientThreadInfos.Keys)
			{
				// A thread that is alive and not waiting on us may still signal us
				if (threadState.ThreadObject.IsAlive && !_waitingThreadStates.Contains(threadState))
					waitList.Add(threadState);
			}

			return waitList;
		}

		protected abstract bool HasToWaitToAcquire(ThreadState waitingThreadState);

		/// <summary>
		/// Re-acquiring is allowed and only refreshes the stored stack trace.
		/// </summary>
		protected void SetAcquiringThreadDefaultImpl(ThreadState acquiringThreadState, string acquisitionStackTrace)
		{
			// keep track of the thread which acquired this
			// No arg validation. It is okay to call "waitOne()" many times.
			ClientThreadInfo clientThreadInfo;
			if (!_clientThreadInfos.TryGetValue(acquiringThreadState, out clientThreadInfo))
				_clientThreadInfos[acquiringThreadState] = new ClientThreadInfo(acquiringThreadState, acquisitionStackTrace);
			else
				clientThreadInfo.AcquisitionStackTrace = acquisitionStackTrace;

			// the thread is no longer waiting
			_waitingThreadStates.Remove(acquiringThreadState);
		}

		/// <summary>
		/// Keeps an existing client's stack trace; the release trace is stored only for a
		/// first-time client.
		/// </summary>
		protected void SetReleasingThreadDefaultImpl(ThreadState releasingThreadState, string releaseStackTrace)
		{
			// keep track of all clients that have touched this object
			ClientThreadInfo clientThreadInfo;
			if (!_clientThreadInfos.TryGetValue(releasingThreadState, out clientThreadInfo))
				_clientThreadInfos[releasingThreadState] = new ClientThreadInfo(releasingThreadState, releaseStackTrace);
		}
	}
}
