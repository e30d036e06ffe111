/*
 * Single-owner state for a Mutex that adds the mutex and an optional name shown in ToString.
 * Ownership and wait logic come unchanged from the base.
 */
using System.Threading;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	internal class MutexState : CriticalSectionStateBase
	{
		private readonly Mutex _mutex;
		private readonly string _name;

		public MutexState(Mutex mutex, string name) : base(mutex)
		{
			_mutex = mutex;
			_name = name;
		}

		public Mutex Mutex
		{
			get { return _mutex; }
		}

		public string Name
		{
			get { return _name; }
		}

		public override string ToString()
		{
			return "MutexState={" + base.ToString() + ";Name=" + _name + "}";
		}
	}
}
