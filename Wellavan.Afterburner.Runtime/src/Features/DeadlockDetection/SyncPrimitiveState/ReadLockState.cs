using System;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;

using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	//
	// Represents a ReaderWriterLock instance
	//

	internal class ReadLockState :
		WaitForGraphNode,
		ISyncPrimitiveState
	{
		private readonly ReaderWriterLock _readerWriterLock;

		//
		// The threads that currently hold the reader lock, with their reentrancy counts and acquisition stack traces
		//
		private readonly Dictionary<WaitForGraphNode, ClientThreadInfo> _ownerReaderThreadInfos =
			new Dictionary<WaitForGraphNode, ClientThreadInfo>();

		public ReadLockState(ReaderWriterLock readerWriterLock)
		{
			_readerWriterLock = readerWriterLock;
			// Owner-based: a waiting reader is blocked by every lead.
			WaitingForAll = true;
			// Created here so both states share one reader-owner table.
			WriteState = new WriteLockState(this);
		}

		public object SyncPrimitiveObject { get { return _readerWriterLock; } }

		public WriteLockState WriteState { get; private set; }

		public bool SetWaitingThread(ThreadState readerThreadState)
		{
			return HasToWaitToAcquire(readerThreadState);
		}

		public void SetAcquiringThread(ThreadState acquiringThreadState, int acquireCount, string acquisitionStackTrace)
		{
			// catch weird calls
			if (acquireCount < 1)
				throw new ArgumentException("Wrong value for \"acquireCount\": " + acquireCount);

			ClientThreadInfo clientThreadInfo;

			//
			// all readers are kept in a dictionary
			//
			if (!_ownerReaderThreadInfos.TryGetValue(acquiringThreadState, out clientThreadInfo))
				_ownerReaderThreadInfos[acquiringThreadState] = clientThreadInfo = new ClientThreadInfo(acquiringThreadState, acquisitionStackTrace);
			else
			{
				//
				// update the "ReentrancyCount" and "AcquisitionStackTrace" info for this thread
				//
				clientThreadInfo.ReentrancyCount++;
				clientThreadInfo.AcquisitionStackTrace = acquisitionStackTrace;
			}

			// Extra counts add nesting, for example a first acquire with count 3 gives reentrancy
			// 2.
			clientThreadInfo.ReentrancyCount += (acquireCount - 1);
		}

		public void SetReleasingThread(ThreadState releasingThreadState, ref int releaseCount, string releaseStackTrace)
		{
			// catch weird calls
			if (releaseCount != 1 && releaseCount != -1)
				throw new ArgumentException("Wrong value for \"releaseCount\": " + releaseCount);

			if (_ownerReaderThreadInfos.Count == 0)
			{
				throw new UserException(
					new Exception(string.Format(CultureInfo.InvariantCulture, "{0} is being cleared of owner {1} but it is not owned by any thread", PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(releasingThreadState.ThreadObject)))
				);
			}

			ClientThreadInfo clientThreadInfo;
			if (!_ownerReaderThreadInfos.TryGetValue(releasingThreadState, out clientThreadInfo))
			{
				throw new UserException(
					new Exception(string.Format(CultureInfo.InvariantCulture, "{0} is being cleared of owner {1} which is not one of the owner threads", PrettyPrinter.ToPrettyString(SyncPrimitiveObject), PrettyPrinter.ToPrettyString(releasingThreadState.ThreadObject)))
				);
			}

			// -1 removes all of this thread's reads and passes the released total back, for
			// example reentrancy 2 gives 3.
			if (releaseCount == -1)
			{
				// ReleaseLock()
				releaseCount = clientThreadInfo.ReentrancyCount + 1;
				clientThreadInfo.ReentrancyCount = 0;

				//
				// ReleaseLock() will remove the entire thread object from the list
				//
				_ownerReaderThreadInfos.Remove(releasingThreadState);
			}
			else
			{
				// ReleaseReaderLock()
				releaseCount = 1;

				if (clientThreadInfo.ReentrancyCount > 0)
					clientThreadInfo.ReentrancyCount--;
				else
				{
					//
					// ReleaseReaderLock() just removes this thread object from the list
					//
					_ownerReaderThreadInfos.Remove(releasingThreadState);
				}
			}
		}

		/// <summary>
		/// No waiter bookkeeping is kept, so a timeout changes nothing.
		/// </summary>
		public void SetTimedoutThread(ThreadState timedoutThreadState)
		{
			// no arg validation, calling SetTimedoutThread twice is not an error
		}

		//
		// Used to generate the report if there is a deadlock
		//
		public string GetAcquisitionStackTrace(ThreadState threadState)
		{
			// no arg validation, may be called multiple times

			// Is the thread a reader owner?
			ClientThreadInfo clientThreadInfo;
			// Readers are checked first; any other thread is assumed to be the writer and throws
			// if it is not.
			if (_ownerReaderThreadInfos.TryGetValue(threadState, out clientThreadInfo))
				return clientThreadInfo.AcquisitionStackTrace;

			// Otherwise the thread is the owner of "WriteState"
			return WriteState.GetOwnerAcquisitionStackTrace(threadState);
		}

		public string WaitPhrase()
		{
			string waitPhrase = "reader lock of " + PrettyPrinter.ToPrettyString(SyncPrimitiveObject);

			if (WriteState.IsWaitedOn())
				waitPhrase += " with waiting writers";

			return waitPhrase;
		}

		public string OwnershipPhrase(ThreadState ownerThreadState)
		{
			if (WriteState.OwnerThreadState == ownerThreadState)
				return "which writer lock was acquired";

			return "which reader lock was acquired";
		}

		/// <summary>
		/// A live view of the owner table, not a copy.
		/// </summary>
		public ICollection<WaitForGraphNode> OwnerNodes
		{
			get { return _ownerReaderThreadInfos.Keys; }
		}

		public bool IsOwner(ThreadState threadState)
		{
			return _ownerReaderThreadInfos.ContainsKey(threadState);
		}

		public string GetOwnerAcquisitionStackTrace(ThreadState threadState)
		{
			// Throws if the thread holds no read lock.
			return _ownerReaderThreadInfos[threadState].AcquisitionStackTrace;
		}

		public override string ToString()
		{
			string s = "ReadLockState={SyncPrimitiveObject=" + PrettyPrinter.ToPrettyString(SyncPrimitiveObject) +
				";" + WriteState +
				";_ownerReaderThreadInfos=";

			if (_ownerReaderThreadInfos.Count == 0)
			{
				s += "null";
			}
			else
			{
				s += "\r\n";
				foreach (KeyValuePair<WaitForGraphNode, ClientThreadInfo> pair in _ownerReaderThreadInfos)
					s += pair.Value + "\r\n";
			}

			s += "}";

			return s;
		}

		/// <summary>
		/// Waiting writers block new readers, so a writer cannot be kept out by a steady flow of
		/// readers.
		/// </summary>
		protected override ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode)
		{
			ThreadState readerThreadState = (ThreadState)arrivalNode;

			// The writer lock owner doesn't wait for the reader lock
			if (WriteState.OwnerThreadState == readerThreadState)
				return new List<WaitForGraphNode>();

			// Reader shouldn't be waiting for itself
			// This happens when we wait to acquire a lock reenterantly
			if (IsOwner(readerThreadState))
				return new List<WaitForGraphNode>();

			// If the writer is the current owner
			if (WriteState.IsOccupied())
				return WriteState.OwnerNodes;

			// If there are writers waiting, new readers have to wait
			// until the current readers have left
			if (WriteState.IsWaitedOn())
				return OwnerNodes;

			return new List<WaitForGraphNode>();
		}

		/// <summary>
		/// Waits exactly when some thread is a lead.
		/// </summary>
		private bool HasToWaitToAcquire(ThreadState readerThreadState)
		{
			return GetLeads(readerThreadState).Count > 0;
		}
	}
}
