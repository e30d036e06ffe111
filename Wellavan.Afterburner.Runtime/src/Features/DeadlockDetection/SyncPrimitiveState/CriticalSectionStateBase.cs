/*
 * Tracks a lock held by at most one thread at a time and acts as a node in the wait-for graph.
 * Acquire and release calls keep one owner, a reentrancy count and the owner's latest acquisition
 * stack trace. GetLeads turns this into an edge from a blocked waiter to the owner. Subclasses
 * change when a thread must wait or how counts arrive, but they route ownership changes through
 * the two DefaultImpl helpers, which only let the owner reenter or release.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	//
	// Base state for primitives owned by at most one thread at a time.
	//
	internal abstract class CriticalSectionStateBase :
		WaitForGraphNode,
		ISyncPrimitiveState
	{
		/// <summary>
		/// Null while the lock is free. While it is set, _reentrancyCount counts acquisitions
		/// beyond the first, so 0 means the lock is held once.
		/// </summary>
		protected ThreadState _ownerThreadState;
		protected string _acquisitionStackTrace;
		protected int _reentrancyCount;

		protected CriticalSectionStateBase(object syncPrimitiveObject)
		{
			SyncPrimitiveObject = syncPrimitiveObject;
			WaitingForAll = true;
		}

		public object SyncPrimitiveObject { get; private set; }

		public virtual bool SetWaitingThread(ThreadState waitingThreadState)
		{
			// no bookkeeping required
			return HasToWaitToAcquire(waitingThreadState);
		}

		/// <summary>
		/// The base accepts exactly one acquisition per call; subclasses that batch counts override
		/// this.
		/// </summary>
		public virtual void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			// catch weird calls
			if (acquireCount != 1)
				throw new ArgumentException("Wrong value for \"acquireCount\": " + acquireCount);

			SetAcquiringThreadDefaultImpl(acquiringThreadState, acquisitionStackTrace);
		}

		public virtual void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			// catch weird calls
			if (releaseCount != 1)
				throw new ArgumentException("Wrong value for \"releaseCount\": " + releaseCount);

			SetReleasingThreadDefaultImpl(releasingThreadState);
		}

		public virtual void SetTimedoutThread(ThreadState timedoutThreadState) { }

		//
		// Used to generate the report if there is a deadlock
		//
		public virtual string GetAcquisitionStackTrace(ThreadState threadState)
		{
			// Only the current owner has a recorded trace, so asking for any other thread throws.
			if (_ownerThreadState == null)
				throw new Exception(string.Format(CultureInfo.InvariantCulture, "{0} has no owner but {1} was passed", PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(threadState.ThreadObject)));

			if (_ownerThreadState != threadState)
				throw new Exception(string.Format(CultureInfo.InvariantCulture, "{0} owner does not match passed {1}", PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(threadState.ThreadObject)));

			return _acquisitionStackTrace;
		}

		public virtual string WaitPhrase()
		{
			return PrettyPrinter.ToPrettyString(SyncPrimitiveObject);
		}

		public virtual string OwnershipPhrase(ThreadState ownerThreadState)
		{
			return "which was acquired";
		}

		public bool IsOwner(ThreadState threadState)
		{
			return _ownerThreadState == threadState;
		}

		public override string ToString()
		{
			string s = "SyncPrimitiveObject=" + PrettyPrinter.ToPrettyString(SyncPrimitiveObject);

			if (_ownerThreadState == null)
			{
				// With no owner, the count and trace are printed as fixed values rather than read
				// from the fields.
				s += ";_ownerThreadState=null" +
					";_reentrancyCount=0" +
					";_acquisitionStackTrace=null";
			}
			else
			{
				s += ";_ownerThreadState=" + PrettyPrinter.ToPrettyString(_ownerThreadState.ThreadObject) +
					";_reentrancyCount=" + _reentrancyCount;
			}

			return s;
		}

		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			// A waiter that need not wait yields no leads, so the traversal does not go on through
			// this lock.
			if (!HasToWaitToAcquire((ThreadState)arrivalNode))
				return new List<WaitForGraphNode>();

			return new List<WaitForGraphNode> { _ownerThreadState };
		}

		protected virtual bool HasToWaitToAcquire(ThreadState waitingThreadState)
		{
			// A dead waiter is never reported as blocked.
			if (!waitingThreadState.ThreadObject.IsAlive)
				return false;

			// The owner itself never waits when it reenters: while T1 holds the lock, T1 gets
			// false and T2 gets true.
			return (_ownerThreadState != null && _ownerThreadState != waitingThreadState);
		}

		protected void SetAcquiringThreadDefaultImpl(ThreadState acquiringThreadState, string acquisitionStackTrace)
		{
			// catch weird call
			if (_ownerThreadState != null && _ownerThreadState != acquiringThreadState)
				throw new Exception(string.Format(CultureInfo.InvariantCulture, "{0} is being assigned new owner {1} but the old owner has not been cleared", PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(acquiringThreadState.ThreadObject)));

			// Three acquires by T1 on a free lock leave owner T1 with count 2. A different thread
			// acquiring while the lock is owned is rejected above.
			if (_ownerThreadState == null)
				_ownerThreadState = acquiringThreadState;
			else
				_reentrancyCount++;

			//
			// update the "AcquisitionStackTrace" info for this thread
			//
			_acquisitionStackTrace = acquisitionStackTrace;
		}

		protected void SetReleasingThreadDefaultImpl(ThreadState releasingThreadState)
		{
			// can't release what was never acquired
			if (_ownerThreadState == null)
			{
				// This error is wrapped in UserException, whereas inconsistent acquire calls throw
				// a plain Exception.
				throw new UserException(
					new Exception(string.Format(CultureInfo.InvariantCulture, "{0} is being cleared of owner {1} but it is not owned by any thread", PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(releasingThreadState.ThreadObject)))
				);
			}

			// can't release what some other thread acquired
			if (_ownerThreadState.ThreadObject != releasingThreadState.ThreadObject)
			{
				// This check compares Thread objects, while acquire compares ThreadState
				// references.
				throw new UserException(
					new Exception(string.Format(CultureInfo.InvariantCulture, "{0} is being cleared of owner {1} which does not match current owner {2}", PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(releasingThreadState.ThreadObject), PrettyPrinter.ToPrettyString(_ownerThreadState.ThreadObject)))
				);
			}

			// We reentered, so decrease reentrancy count instead of releasing
			if (_reentrancyCount > 0)
			{
				// With count 2, the first two releases only decrement and the third clears
				// ownership.
				_reentrancyCount--;
				return;
			}

			// The count is already 0 here, so the next acquirer starts fresh.
			_ownerThreadState = null;
			_acquisitionStackTrace = null;
		}
	}
}
