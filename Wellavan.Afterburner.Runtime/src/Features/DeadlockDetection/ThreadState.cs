/*
 * Represents one managed thread as a node in the wait-for graph, with the synchronization
 * primitive states it is blocked on as its leads. SetWaitingForSyncPrimitives records that set,
 * whether the thread needs all of them or any one of them, and where it waits.
 * ClearWaitingForSyncPrimitives must run before the thread can be marked as waiting again.
 * CaptureWaitingStackTrace can refresh the stack trace of a thread that is already blocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
	internal class ThreadState : WaitForGraphNode
	{
		public readonly Thread ThreadObject;
		List<SyncPrimitiveState.ISyncPrimitiveState> _waitingForSyncPrimitives;

		public ThreadState(Thread threadObject)
		{
			ThreadObject = threadObject;
		} // ctor
		
		public string WaitingStackTrace { get; private set; }
        
        public void SetWaitingForSyncPrimitives(List<SyncPrimitiveState.ISyncPrimitiveState> syncPrimitiveStates, bool waitingForAll, string waitingStackTrace)
		{
			#region Check preconditions
			// Marking the thread a second time without a clear in between throws, with a message
			// that lists both the new set and the current set, and an empty list is written as
			// "empty collection".
			if (_waitingForSyncPrimitives != null)
			{
				string errorMessage = string.Format(CultureInfo.InvariantCulture, "An attempt is made to mark {0} as waiting for synchronization primitives:\r\n", PrettyPrinter.ToPrettyString(ThreadObject));
				if (syncPrimitiveStates.Count > 0)
				{
					foreach (var state in syncPrimitiveStates)
						errorMessage += string.Format(CultureInfo.InvariantCulture, "\t{0}\r\n", PrettyPrinter.ToPrettyString(state.SyncPrimitiveObject));
				} // if
				else
				{
					errorMessage += "\tempty collection\r\n";
				} // else
				errorMessage += "however it is already waiting for synchronization primitives:\r\n";
				if (_waitingForSyncPrimitives.Count > 0)
				{
					foreach (var syncPrimitiveState in _waitingForSyncPrimitives)
						errorMessage += string.Format(CultureInfo.InvariantCulture, "\t{0}\r\n", PrettyPrinter.ToPrettyString(syncPrimitiveState.SyncPrimitiveObject));
				} // if
				else
				{
					errorMessage += "\tempty collection\r\n";
				} // else
				throw new Exception(errorMessage);
			} // if
			#endregion

			// The list is kept by reference, so RemoveSyncPrimitiveFromWaitingSet also changes the
			// caller's list.
			_waitingForSyncPrimitives = syncPrimitiveStates;
			WaitingForAll = waitingForAll;
			WaitingStackTrace = waitingStackTrace;
		} // SetWaitingForSyncPrimitives()

		/// <summary>
		/// Leaves WaitingForAll unchanged, but with no waiting set the thread has no leads.
		/// </summary>
		public void ClearWaitingForSyncPrimitives()
		{
			_waitingForSyncPrimitives = null;
			WaitingStackTrace = null;
		} // ClearWaitingForSyncPrimitives()

		public void RemoveSyncPrimitiveFromWaitingSet(SyncPrimitiveState.ISyncPrimitiveState removePrimitive)
		{
			// Does nothing when the thread is not waiting.
			if (_waitingForSyncPrimitives != null)
				_waitingForSyncPrimitives.Remove(removePrimitive);
		} // RemoveSyncPrimitiveFromWaitingSet()
        
        public void CaptureWaitingStackTrace()
		{
			// Only a thread whose state includes the WaitSleepJoin flag is accepted, because the
			// stack is taken while the thread is blocked.
			if ((ThreadObject.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != System.Threading.ThreadState.WaitSleepJoin)
			{
				throw new Exception("An attempt is made to capture stack trace of a thread that is not waiting on a synchronization primitive.");
			} // if
			try
			{
				// The thread is suspended because a StackTrace of another thread can only be built
				// while that thread is suspended.
				ThreadObject.Suspend();
				WaitingStackTrace = new StackTrace(ThreadObject, /*need file info*/true).ToString();
			} // try
			catch {} // suspend or StackTrace constructor can throw when stopped by the debugger or for no observed reason.
			finally
			{
				try { ThreadObject.Resume(); } catch {} // resume can throw if the thread suddenly unsuspended
			} // finally
		} // CaptureWaitingStackTrace()

		public override string ToString()
		{
			string retValue = "ThreadState={ThreadObject=" + PrettyPrinter.ToPrettyString(ThreadObject) + ";WaitingForAll=" + WaitingForAll + ";WaitingForSyncPrimitives=";
			// A null waiting set prints as "null}" and an empty one as "empty collection".
			if (_waitingForSyncPrimitives != null)
			{
				retValue += "\r\n";
				if (_waitingForSyncPrimitives.Count > 0)
				{
					foreach (var syncPrimitiveState in _waitingForSyncPrimitives)
						retValue += "\t" + PrettyPrinter.ToPrettyString(syncPrimitiveState.SyncPrimitiveObject) + "\r\n";
				} // if
				else
				{
					retValue += "\tempty collection\r\n";
				} // else
				retValue += "}";
			} // if
			else
			{
				retValue += "null}";
			} // else
			return retValue;
		} // ToString()

		// WaitForGraphNode
		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			// A thread that is not waiting has no leads; otherwise each primitive state it waits
			// for, which must also be a graph node, becomes one lead in list order.
			if (_waitingForSyncPrimitives == null)
				return new List<WaitForGraphNode>();
			var result = new List<WaitForGraphNode>(_waitingForSyncPrimitives.Count);
			foreach (var syncPrimitiveState in _waitingForSyncPrimitives)
				result.Add((WaitForGraphNode) syncPrimitiveState);
			return result;
		} // GetLeads()
	} // class ThreadState
} // namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
