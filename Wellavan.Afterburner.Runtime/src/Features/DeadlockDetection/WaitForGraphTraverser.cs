/*
 * Searches the wait-for graph from a starting thread for cycles of threads and primitives, and
 * returns either the threads involved or a text report. FindCycles runs an iterative depth-first
 * walk in which the chain of traversal links serves as the stack, while each node keeps its own
 * lead enumerator and examined-lead count. Backtrack uses each node's WaitingForAll flag to decide
 * whether the remaining leads can still change whether that node is blocked. CreateDeadEndReport
 * is a separate static helper for primitives whose waiters can no longer be released.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
	internal class WaitForGraphTraverser
	{
		public static string CreateDeadEndReport(
			SyncPrimitiveState.ISyncPrimitiveState syncPrimitiveState,
			ICollection<ThreadState> waitingThreadStates,
			ICollection<ThreadState> deadLeadsThreadStates)
		{
			StringBuilder sb = new StringBuilder(string.Format(CultureInfo.InvariantCulture,
				"The following thread{0} waiting for {1}:\r\n\r\n",
				waitingThreadStates.Count == 1 ? " is" : "s are",
				PrettyPrinter.ToPrettyString(syncPrimitiveState.SyncPrimitiveObject)));
			foreach (ThreadState waitingThreadState in waitingThreadStates)
			{
				sb.Append(PrettyPrinter.ToPrettyString(waitingThreadState.ThreadObject));
				sb.Append("\r\n");
				sb.Append(Utils.StripAfterburnerFrames(waitingThreadState.WaitingStackTrace));
			} // foreach
			sb.Append("\r\n");
			sb.Append(string.Format(CultureInfo.InvariantCulture,
				"However, there are no alive non-blocked threads left that were ever observed to manipulate this synchronization primitive.\r\n"));
			if (deadLeadsThreadStates.Count > 0)
			{
				sb.Append(string.Format(CultureInfo.InvariantCulture,
					"The following thread{0} observed to manipulate it {1} no longer alive:\r\n\r\n",
					deadLeadsThreadStates.Count == 1 ? " that was" : "s that were",
					deadLeadsThreadStates.Count == 1 ? "is" : "are"));
				foreach (ThreadState deadLead in deadLeadsThreadStates)
				{
					sb.Append("    ");
					sb.Append(PrettyPrinter.ToPrettyString(deadLead.ThreadObject));
					sb.Append("\r\n");
				} // foreach
			} // if
			sb.Append("\r\n");
			return sb.ToString();
		} // CreateDeadEndReport

		public ICollection<ThreadState> GetDeadlockedThreadStates(ThreadState startingThread)
		{
			var retValue = new global::Wellavan.Afterburner.Common.HashSet<ThreadState>();
			// Null rather than an empty set means no deadlock was found.
			if (!FindCycles(startingThread, retValue, null))
			{
				return null; 
			}
			return retValue;
		} // GetDeadlockedThreadStates()

		public string GetDeadlockReport(ThreadState startingThread)
		{
			StringBuilder deadlockReport = new StringBuilder();
			if (!FindCycles(startingThread, null, deadlockReport))
			{
				return null; 
			}
			return deadlockReport.ToString();
		} // GetDeadlockReport()

		private bool FindCycles(
				ThreadState startingThreadState,
				ICollection<ThreadState> deadlockedThreadStates,
				StringBuilder deadlockReport
			)
		{
			bool isDeadlocked = false;
			WaitForGraphTraversalLink lastLink = new WaitForGraphTraversalLink(startingThreadState, null);
			lastLink.Node.ResetLeadsExaminationData(null);
			while (lastLink != null)
			{
				if (lastLink.Node.LeadsCount > 0)
				{
					// Backtrack only returns to a node whose examined count is below its lead
					// count, so this MoveNext has a further lead to move to.
					lastLink.Node.LeadsEnumerator.MoveNext();
					lastLink = new WaitForGraphTraversalLink(lastLink.Node.LeadsEnumerator.Current, lastLink);
					// Example: on the path T1->L1->T2->L2, stepping to T1 again closes a cycle, so
					// its threads are collected and the report text is appended before
					// backtracking.
					if (CompletesCycle(lastLink))
					{
						if (deadlockReport != null)
						{
							deadlockReport.Append(CreateCycleReport(lastLink));
						} // if
						if (deadlockedThreadStates != null)
						{
							for (var link = lastLink; link != null; link = link.ArrivalLink)
							{
								var threadState = link.Node as ThreadState;
								if (threadState != null)
									deadlockedThreadStates.Add(threadState);
							} // for
						} // if
						lastLink = Backtrack(lastLink, true, ref isDeadlocked);
					} // if
					else
					{
						// On a dead end, backtracking starts above the node that led here, so that
						// path is treated as blocked, like a cycle.
						if (lastLink.Node.IsDeadEnd(lastLink.ArrivalLink.Node, deadlockReport))
						{
							lastLink = Backtrack(lastLink.ArrivalLink, true, ref isDeadlocked);
						} // if
						else
						{
							// A newly entered node gets fresh examination data for the node it
							// came from, because leads such as a read lock's depend on the
							// arriving thread.
							lastLink.Node.ResetLeadsExaminationData(lastLink.ArrivalLink.Node);
						} // else
					} // else
				} // if
				else
				{
					// A node without leads is not blocked, so the path that reached it is free.
					lastLink = Backtrack(lastLink, false, ref isDeadlocked);
				} // else
			} // while
			return isDeadlocked;
		} // FindCycles()
		
		private bool CompletesCycle(WaitForGraphTraversalLink lastLink)
		{
			for (var link = lastLink.ArrivalLink; link != null; link = link.ArrivalLink)
			{
				if (lastLink.Node == link.Node)
				{
					return true;
				} // if
			} // for
			return false;
		} // CompletesCycle()

		private WaitForGraphTraversalLink Backtrack(WaitForGraphTraversalLink lastLink,
			bool backtrackingFromCycle, ref bool isDeadlocked)
		{
			// Each ancestor that is passed counts one more examined lead, because the branch just
			// left is settled for it.
			for (var link = lastLink.ArrivalLink; link != null; link = link.ArrivalLink)
			{
				link.Node.IncrementExaminedLeadsCount();
				if (link.Node.ExaminedLeadsCount < link.Node.LeadsCount)
				{
					// After a cycle, only a node that needs any one of its leads can still escape
					// through another lead, and after a free path, only a node that needs all of
					// its leads must go on checking the rest. Any other node is passed, and
					// backtracking continues upward.
					if (backtrackingFromCycle && !link.Node.WaitingForAll ||
						!backtrackingFromCycle && link.Node.WaitingForAll)
					{
						return link;
					} // if
				} // if
			} // for
			// Reaching the root this way after a cycle means every alternative was blocked, so the
			// start really is deadlocked, also when the cycle closed on a primitive it waits for.
			if (backtrackingFromCycle)
			{
				isDeadlocked = true;
			} // if
			return null;
		} // Backtrack()

		private string CreateCycleReport(WaitForGraphTraversalLink lastLink)
		{
			StringBuilder sb = new StringBuilder();
			// The casts assume the path starts with a thread and then alternates primitive and
			// thread nodes.
			var enumerator = GetReversedOrderList(lastLink).GetEnumerator();
			enumerator.MoveNext();
			var thread = (ThreadState) enumerator.Current;
			enumerator.MoveNext();
			var syncPrimitiveState = (SyncPrimitiveState.ISyncPrimitiveState) enumerator.Current;
			sb.Append(string.Format(CultureInfo.InvariantCulture,
				"{0} entered a cycle by waiting\r\n{1}for {2} ",
				PrettyPrinter.ToPrettyString(thread.ThreadObject), Utils.StripAfterburnerFrames(thread.WaitingStackTrace), syncPrimitiveState.WaitPhrase()));
			var previousSyncPrimitiveState = syncPrimitiveState;
			// Each step reads a thread and the primitive it waits for, and describes how that
			// thread holds the previous primitive. Example: T1,L1,T2,L2,T1 gives one step for T2
			// and L2, then reads T1 with no primitive after it and stops.
			while (enumerator.MoveNext())
			{
				thread = (ThreadState) enumerator.Current;
				if (!enumerator.MoveNext())
				{
					break;
				} // if
				syncPrimitiveState = (SyncPrimitiveState.ISyncPrimitiveState) enumerator.Current;
				sb.Append(string.Format(CultureInfo.InvariantCulture,
					"{0}\r\n{1}by {2} which, in turn, waits\r\n{3}for {4} ",
					previousSyncPrimitiveState.OwnershipPhrase(thread), Utils.StripAfterburnerFrames(previousSyncPrimitiveState.GetAcquisitionStackTrace(thread)),
					PrettyPrinter.ToPrettyString(thread.ThreadObject), Utils.StripAfterburnerFrames(thread.WaitingStackTrace), syncPrimitiveState.WaitPhrase()));
				previousSyncPrimitiveState = syncPrimitiveState;
				// Cleared so that, when the path ends right after a primitive, the closing text
				// names no owner.
				thread = null;
			} // while
			// A non-null thread here is the repeated thread that closed the cycle, and it is
			// described as the owner of the last primitive; otherwise the cycle closed on a
			// primitive already on the path.
			if (thread != null)
			{
				sb.Append(string.Format(CultureInfo.InvariantCulture,
					"{0}\r\n{1}by {2} which completes the cycle.\r\n\r\n",
					syncPrimitiveState.OwnershipPhrase(thread), Utils.StripAfterburnerFrames(syncPrimitiveState.GetAcquisitionStackTrace(thread)),
					PrettyPrinter.ToPrettyString(thread.ThreadObject)));
			} // if
			else
			{
				sb.Append("which completes the cycle.\r\n\r\n");
			} // else
			return sb.ToString();
		} // CreateCycleReport()

		private LinkedList<WaitForGraphNode> GetReversedOrderList(WaitForGraphTraversalLink lastLink)
		{
			var list = new LinkedList<WaitForGraphNode>();
			for (var link = lastLink; link != null; link = link.ArrivalLink)
			{
				list.AddFirst(link.Node);
			} // for
			return list;
		} // GetReversedOrderList()

		/// <summary>
		/// Writes the prefix, then each node followed by "-&gt;": threads by name and primitives by
		/// identity hash code in hex, for example "path T1-&gt;0x2A-&gt;".
		/// </summary>
		private void DumpPath(
			StringBuilder sb,
			string prefix,
			WaitForGraphTraversalLink link
			)
		{
			sb.Append(prefix);
			sb.Append(' ');
			foreach (var node in GetReversedOrderList(link))
			{
				ThreadState thread = node as ThreadState;
				if (thread != null)
				{
					sb.Append(thread.ThreadObject.Name);
				} // if
				else
				{
					sb.Append(string.Format(CultureInfo.InvariantCulture, "0x{0:X}",
						RuntimeHelpers.GetHashCode(((SyncPrimitiveState.ISyncPrimitiveState) node).SyncPrimitiveObject)));
				} // else
				sb.Append("->");
			} // foreach
			sb.AppendLine();
		} // DumpPath()
	} // class WaitForGraphTraverser
} // namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
