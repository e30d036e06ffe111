/*
 * Reads per-app-domain thread reports from the *.dat files in a directory and builds from them the
 * model shown on a Board, doing the work on a BackgroundWorker. Setting Data resets the static
 * ThreadState, ClassState and SharedObjectState data, then either clears the board or starts an
 * analysis. The worker deserializes the files, globalizes every thread state into static tables,
 * links threads to the class they construct, marks classes hidden or visible, and merges
 * equivalent threads. On completion the board receives a tuple of app domains and grouped threads,
 * or is cleared and the error is reported. Cancellation is checked inside the loops of most steps
 * and is raised as ThreadInterruptedException, which ExceptionHandler never receives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;
using ThreadInterruptedException = System.Threading.ThreadInterruptedException;

namespace Wellavan.Afterburner.ThreadsMap
{
	public class Analyzer : IDataProcessor<string>
	{
		private readonly Board board;
		private string dataDirectoryPath;
		private BackgroundWorker backgroundWorker;

		public Analyzer(Board board)
		{
			this.board = board;
		}

		public string Data
		{
			get
			{
				return dataDirectoryPath;
			}
			set
			{
				dataDirectoryPath = value;
				// Static state is cleared before each run, so the later steps, which read the
				// static global tables, see only this directory's data.
				Reset();
				if (dataDirectoryPath == null)
				{
					board.Model = null;
				}
				else
				{
					Analyze();
				}
			}
		}

		public Action<Exception> ExceptionHandler
		{
			get;
			set;
		}

		public void Cancel()
		{
			if (backgroundWorker != null)
			{
				backgroundWorker.CancelAsync();
			}
		}

		private static void Reset()
		{
			SharedObjectState.Reset();
			ClassState.Reset();
			ThreadState.Reset();
		}

		private void Analyze()
		{
			// Both delegates capture these locals. DoWork writes them on the worker thread, and
			// the completion handler reads them only after DoWork has finished.
			ICollection<AppDomainState> appDomainStates = null;
			ICollection<ThreadState> threadStates = null;
			backgroundWorker = new BackgroundWorker();
			backgroundWorker.WorkerSupportsCancellation = true;
			backgroundWorker.DoWork += delegate
			{
				// The order matters: the steps after Globalize read ThreadState.GlobalThreads,
				// ClassState.GlobalClasses and SharedObjectState.GlobalSharedObjects.
				appDomainStates = Globalize(Deserialize(dataDirectoryPath));
				connectThreadSharedObjectStateWithThreadState();
				GroupSharedObjects();
				threadStates = GroupThreads();
			};
			backgroundWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
			{
				// Once this is null, Cancel does nothing until another run starts.
				backgroundWorker = null;
				if (e.Error != null)
				{
					Reset();
					board.Model = null;
					// A cancelled run ends the same way as a failed one, with static state reset
					// and the board cleared, but no error is reported for it.
					if (ExceptionHandler != null && !(e.Error is ThreadInterruptedException))
					{
						ExceptionHandler(e.Error);
					}
				}
				else
				{
					board.Model = new System.Tuple<ICollection<AppDomainState>, ICollection<ThreadState>>(appDomainStates, threadStates);
				}
			};
			backgroundWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Each file holds two serialized objects in order: the app domain name, then a ThreadState
		/// array. Two files with the same name share one entry, and the later file wins. An empty
		/// directory throws, and the error reaches ExceptionHandler.
		/// </summary>
		private IDictionary<string, ICollection<ThreadState>> Deserialize(string dataDirectoryPath)
		{
			var fileNames = Directory.GetFiles(dataDirectoryPath, "*.dat");
			if (fileNames.Length == 0)
			{
				throw new Exception("No report files were found in " + dataDirectoryPath);
			}
			IDictionary<string, ICollection<ThreadState>> model = new Dictionary<string, ICollection<ThreadState>>();
			var totalDeserializedReports = 0;
			var formatter = new BinaryFormatter();
			for (var i = 0; i < fileNames.Length; i++)
			{
				if (backgroundWorker.CancellationPending)
				{
					throw new ThreadInterruptedException();
				}
				using (var fileStream = new FileStream(fileNames[i], FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var appDomainName = (string)formatter.Deserialize(fileStream);
					var reports = new LinkedList<ThreadState>((ThreadState[])formatter.Deserialize(fileStream));
					model[appDomainName] = reports;
					totalDeserializedReports += reports.Count;
				}
			}
			return model;
		}

		/// <summary>
		/// Each AppDomainState is built from the name alone. The threads reach the board through
		/// the global table that ThreadState.Globalize works with.
		/// </summary>
		private ICollection<AppDomainState> Globalize(IDictionary<string, ICollection<ThreadState>> model)
		{
			ICollection<AppDomainState> appDomainStates = new LinkedList<AppDomainState>();
			foreach (var appDomainReports in model)
			{
				appDomainStates.Add(new AppDomainState(appDomainReports.Key));
				foreach (ThreadState threadState in appDomainReports.Value)
				{
					if (backgroundWorker.CancellationPending)
					{
						throw new ThreadInterruptedException();
					}
					threadState.Globalize();
				}
			}
			return appDomainStates;
		}

		/// <summary>
		/// For each global thread whose key is also a shared-object key, the first operation
		/// carrying the Construct flag names the class whose full name is stored on the thread.
		/// </summary>
		private void connectThreadSharedObjectStateWithThreadState()
		{
			if (SharedObjectState.GlobalSharedObjects == null)
			{
				return;
			}
			foreach (ThreadState thread in ThreadState.GlobalThreads.Values)
			{
				SharedObjectState value;
				if (SharedObjectState.GlobalSharedObjects.TryGetValue(thread.Key, out value))
				{
					var sharedObject = (ThreadSharedObjectState)value;
                    foreach (ThreadOperations operation in sharedObject)
					{
						if ((Operation.Construct & operation.Operations) != Operation.None)
						{
							thread.SetConstructingClass(ClassState.GlobalClasses[operation.ClassStateKey].NamespaceAndNestedName);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// A class stays hidden unless one of its shared objects has a non-None operation keyed to
		/// that same class. Operations recorded under other class keys do not count.
		/// </summary>
		private void GroupSharedObjects()
		{
			foreach (ClassState classState in ClassState.GlobalClasses.Values)
			{
				if (backgroundWorker.CancellationPending)
				{
					throw new ThreadInterruptedException();
				}
				classState.GroupSharedObjects();
				var isHidden = true;
				foreach (SharedObjectState sharedObject in classState)
				{
					foreach (ThreadOperations operation in sharedObject)
					{
						if (operation.ClassStateKey == classState.Key && operation.Operations != Operation.None)
						{
							isHidden = false;
							break;
						}
					}
					if (!isHidden)
					{
						break;
					}
				}
				classState.isHidden = isHidden;
			}
		}

		/// <summary>
		/// With threads A, B, C, D where only A and C are equivalent, the first pass yields the
		/// group [A, C], and later passes add B and D alone.
		/// </summary>
		private ICollection<ThreadState> GroupThreads()
		{
			var threadStates = new LinkedList<ThreadState>(ThreadState.GlobalThreads.Values);
			ICollection<ThreadState> groupedThreadStates = new LinkedList<ThreadState>();
			while (threadStates.Count > 0)
			{
				if (backgroundWorker.CancellationPending)
				{
					throw new ThreadInterruptedException();
				}
				var equivalentThreads = ExtractEquivalentThreads(threadStates);
				if (equivalentThreads.Count > 1)
				{
					groupedThreadStates.Add(new ThreadGroupState(equivalentThreads));
				}
				else
				{
					groupedThreadStates.Add(equivalentThreads[0]);
				}
			}
			return groupedThreadStates;
		}

		private IList<ThreadState> ExtractEquivalentThreads(LinkedList<ThreadState> threadStates)
		{
			IList<ThreadState> equivalentThreads = new List<ThreadState>();
			var threadState = threadStates.First.Value;
			var node = threadStates.First;
			do
			{
				// Next is read before Remove, because a removed node is detached from the list.
				var nextNode = node.Next;
				if (threadState.IsEquivalent(node.Value))
				{
					equivalentThreads.Add(node.Value);
					threadStates.Remove(node);
				}
				node = nextNode;
			}
			while (node != null);
			return equivalentThreads;
		}
	}
}
