/*
 * Tracks which threads hold the read side of one reader-writer lock object, and how often each
 * re-entered it, and serves as the read-lock node in the wait-for graph used to find deadlocks.
 * The constructor creates companion write and upgrade states that point back to this one, so
 * ownership lookups and report phrases consult all three modes. GetLeads decides which threads a
 * thread arriving at the read lock must wait for, and SetWaitingThread reuses it to tell whether
 * an acquire would block. SetAcquiringThread and SetReleasingThread keep the owner map in step
 * with enter and exit calls, and the report methods read from that map.
 */
using System;
using System.Collections.Generic;
using Wellavan.Afterburner.Common;
using System.Globalization;
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	internal class ReadLockSlimState<ReaderWriterLockSlimT> : WaitForGraphNode, ISyncPrimitiveState where ReaderWriterLockSlimT : class
	{
		public ReadLockSlimState(ReaderWriterLockSlimT readerWriterLockSlim)
		{
			_readerWriterLockSlim = readerWriterLockSlim;
			// Marks the read lock as needing all of its leads, so during backtracking one blocked
			// lead is enough to block it, and a free lead only leads to checking the rest.
			WaitingForAll = true;
			WriteState = new WriteLockSlimState<ReaderWriterLockSlimT>(this);
			UpgradeState = new UpgradeLockSlimState<ReaderWriterLockSlimT>(this);
		}

		public object SyncPrimitiveObject { get { return _readerWriterLockSlim; } }
		public WriteLockSlimState<ReaderWriterLockSlimT> WriteState { get; private set; }
		public UpgradeLockSlimState<ReaderWriterLockSlimT> UpgradeState { get; private set; }

		public bool SetWaitingThread(ThreadState readerThreadState)
		{
			return HasToWaitToAcquire(readerThreadState);
		} // SetWaitingThread()

		public void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			// Each read acquisition is reported singly, and any other count is rejected before
			// state changes.
			if (acquireCount != 1)
			{
				throw new ArgumentException("Wrong value for \"acquireCount\": " + acquireCount);
			} // if
			ClientThreadInfo info;
			if (!_ownerReaderThreadInfos.TryGetValue(acquiringThreadState, out info))
			{ // first acquisition
				_ownerReaderThreadInfos[acquiringThreadState] = new ClientThreadInfo(acquiringThreadState, acquisitionStackTrace);
			} // if
			else
			{ // reentrant acquisition
				// A repeated acquisition by an existing owner raises its count and keeps the
				// newest stack trace, so reports show the latest entry point.
				info.ReentrancyCount++;
				info.AcquisitionStackTrace = acquisitionStackTrace;
			} // else
		} // SetAcquiringThread()

		public void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			if (releaseCount != 1)
			{
				// read locks can be only released singly
				throw new ArgumentException("Wrong value for \"releaseCount\": " + releaseCount);
			} // if
			// A release when there are no owners, or by a thread that is not among them, is raised
			// as a user error.
			if (_ownerReaderThreadInfos.Count == 0)
			{
				throw new UserException(new Exception(string.Format(CultureInfo.InvariantCulture,
					"{0} is being cleared of owner {1} but it is not owned by any thread",
					PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(releasingThreadState.ThreadObject))));
			} // if

			ClientThreadInfo info;
			if (!_ownerReaderThreadInfos.TryGetValue(releasingThreadState, out info))
			{
				throw new UserException(new Exception(string.Format(CultureInfo.InvariantCulture,
					"{0} is being cleared of owner {1} which is not one of the owner threads",
					PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(releasingThreadState.ThreadObject))));
			} // if
			// A release first undoes a reentrant acquisition, and the entry is removed only by the
			// release that finds the count at zero.
			if (info.ReentrancyCount > 0)
			{
				info.ReentrancyCount--;
			} // if
			else
			{
				_ownerReaderThreadInfos.Remove(releasingThreadState);
			} // else
		} // SetReleasingThread()

		public void SetTimedoutThread(ThreadState timedoutThreadState)
		{
		} // SetTimedoutThread()

		public string GetAcquisitionStackTrace(ThreadState threadState)
		{
			ClientThreadInfo info;
			if (_ownerReaderThreadInfos.TryGetValue(threadState, out info))
			{
				return info.AcquisitionStackTrace;
			} // if
			// A thread that is not a reader is looked up as the upgrade owner and, failing that,
			// as the write owner.
			if (UpgradeState.OwnerThreadState == threadState)
			{
				return UpgradeState.GetOwnerAcquisitionStackTrace(threadState);
			} // if
			else
			{
				return WriteState.GetOwnerAcquisitionStackTrace(threadState);
			} // else
		} // GetAcquisitionStackTrace()

		public string WaitPhrase()
		{
			string retValue = "reader lock of ";
			retValue += PrettyPrinter.ToPrettyString(SyncPrimitiveObject);
			if (WriteState.IsWaitedOn())
			{
				retValue += " with waiting writers";
			} // if
			return retValue;
		} // WaitPhrase()

		public string OwnershipPhrase(ThreadState ownerThreadState)
		{
			// The write owner is checked first, so a thread that also holds the upgrade or read
			// side is described as holding the writer lock.
			if (WriteState.OwnerThreadState == ownerThreadState)
			{
				return "which writer lock was acquired";
			} // if
			else if (UpgradeState.OwnerThreadState == ownerThreadState)
			{
				return "which upgradable reader lock was acquired";
			} // else if
			else
			{
				return "which reader lock was acquired";
			} // else
		} // OwnershipPhrase()
		
		public ICollection<WaitForGraphNode> OwnerNodes { get { return _ownerReaderThreadInfos.Keys; } }

		public bool IsOwner(ThreadState threadState)
		{
			return _ownerReaderThreadInfos.ContainsKey(threadState);
		} // IsOwner()

		public ICollection<WaitForGraphNode> OwnerReaderAndUpgraderNodes
		{
			get
			{
				// Copies the owners into a new set, which also merges a thread that is both a
				// reader and the upgrade owner into one node.
				var collection = new HashSet<WaitForGraphNode>(OwnerNodes);
				collection.UnionWith(UpgradeState.OwnerNodes);
				return collection;
			} // get
		} // OwnerReaderAndUpgraderNodes

		public string GetOwnerAcquisitionStackTrace(ThreadState threadState)
		{
			return _ownerReaderThreadInfos[threadState].AcquisitionStackTrace;
		} // GetOwnerAcquisitionStackTrace()

		public override string ToString()
		{
			string retValue = "ReadLockSlimState={SyncPrimitiveObject=" + PrettyPrinter.ToPrettyString(SyncPrimitiveObject)
				+ ";" + WriteState + ";" + UpgradeState + ";_ownerReaderThreadInfos=";
			if (_ownerReaderThreadInfos.Count == 0)
			{
				retValue += "null";
			} // if
			else
			{
				retValue += "\r\n";
				foreach (var kvPair in _ownerReaderThreadInfos)
				{
					retValue += kvPair.Value + "\r\n";
				} // foreach
			} // else
			retValue += "}";
			return retValue;
		} // ToString()
        
        // WaitForGraphNode methods
		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			var arrivalThread = (ThreadState) arrivalNode;
			// A thread that already holds the write, upgrade or read side re-enters without
			// waiting, so it has no leads.
			if (WriteState.OwnerThreadState == arrivalThread)
			{
				return new List<WaitForGraphNode>();
			} // if
			else if (UpgradeState.OwnerThreadState == arrivalThread)
			{
				return new List<WaitForGraphNode>();
			} // else if
			else if (IsOwner(arrivalThread))
			{
				return new List<WaitForGraphNode>();
			} // else if
			else if (WriteState.IsOccupied())
			{
				// A held write lock blocks new readers, so the arriving thread depends on the
				// write owner.
				return WriteState.OwnerNodes;
			} // else if
			else if (WriteState.IsWaitedOn())
			{
				// With a writer queued, a new reader waits behind it while that writer waits for
				// the current readers and upgrade owner, so those threads become the leads.
				return OwnerReaderAndUpgraderNodes;
			} // else if
			else
			{
				return new List<WaitForGraphNode>();
			} // else
		} // GetLeads()


		// methods
		private bool HasToWaitToAcquire(ThreadState readerThreadState)
		{
			return GetLeads(readerThreadState).Count > 0;
		} // HasToWaitToAcquire()

		// fields
		private readonly ReaderWriterLockSlimT _readerWriterLockSlim;
		private readonly Dictionary<WaitForGraphNode, ClientThreadInfo> _ownerReaderThreadInfos
			= new Dictionary<WaitForGraphNode, ClientThreadInfo>();
	} // class ReadLockSlimState
} // namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
