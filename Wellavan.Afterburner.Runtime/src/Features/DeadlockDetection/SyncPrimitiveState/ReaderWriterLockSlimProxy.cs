/*
 * Calls the enter and exit methods of a reader-writer lock type that is known only as a generic
 * parameter, by emitting a small dynamic method for each operation and caching a typed delegate to
 * it. Each closed generic type has its own set of static delegate fields, each created on the
 * first use of its operation. The enter wrappers use the first element of the lock array, pass the
 * timeout through, and report the outcome both as the return value and through acquired, leaving
 * acquiredIndex at -1. The exit wrappers call the target and return null.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	internal static class ReaderWriterLockSlimProxy<ReaderWriterLockSlimT>
	{
		public static bool TryEnterReadLock(
			ReaderWriterLockSlimT[] locks,
			int ms,
			out bool acquired,
			out int acquiredIndex
			)
		{
			acquired = false;
			acquiredIndex = -1;
			// The delegate is built once per closed type and reused on later calls.
			if (tryEnterReadLockDelegate == null)
			{
				tryEnterReadLockDelegate = GenerateDelegate<TryEnterLockDelegate>("TryEnterReadLock", true);
			} // if
			return acquired = tryEnterReadLockDelegate(locks[0], ms);
		} // TryEnterReadLock()

		public static DummyType ExitReadLock(ReaderWriterLockSlimT lok, int releaseCount)
		{
			if (exitReadLockDelegate == null)
			{
				exitReadLockDelegate = GenerateDelegate<ExitLockDelegate>("ExitReadLock", false);
			} // if
			exitReadLockDelegate(lok);
			return null;
		} // ExitReadLock()

		public static bool TryEnterUpgradeableReadLock(
			ReaderWriterLockSlimT[] locks,
			int ms,
			out bool acquired,
			out int acquiredIndex
			)
		{
			acquired = false;
			acquiredIndex = -1;
			if (tryEnterUpgradeableReadLockDelegate == null)
			{
				tryEnterUpgradeableReadLockDelegate = GenerateDelegate<TryEnterLockDelegate>("TryEnterUpgradeableReadLock", true);
			} // if
			return acquired = tryEnterUpgradeableReadLockDelegate(locks[0], ms);
		} // TryEnterUpgradeableReadLock()

		public static DummyType ExitUpgradeableReadLock(
			ReaderWriterLockSlimT lok,
			int releaseCount
			)
		{
			if (exitUpgradeableReadLockDelegate == null)
			{
				exitUpgradeableReadLockDelegate = GenerateDelegate<ExitLockDelegate>("ExitUpgradeableReadLock", false);
			} // if
			exitUpgradeableReadLockDelegate(lok);
			return null;
		} // ExitUpgradeableReadLock()

		public static bool TryEnterWriteLock(
			ReaderWriterLockSlimT[] locks,
			int ms,
			out bool acquired,
			out int acquiredIndex
			)
		{
			acquired = false;
			acquiredIndex = -1;
			if (tryEnterWriteLockDelegate == null)
			{
				tryEnterWriteLockDelegate = GenerateDelegate<TryEnterLockDelegate>("TryEnterWriteLock", true);
			} // if
			return acquired = tryEnterWriteLockDelegate(locks[0], ms);
		} // TryEnterWriteLock()

		public static DummyType ExitWriteLock(
			ReaderWriterLockSlimT lok,
			int releaseCount
			)
		{
			if (exitWriteLockDelegate == null)
			{
				exitWriteLockDelegate = GenerateDelegate<ExitLockDelegate>("ExitWriteLock", false);
			} // if
			exitWriteLockDelegate(lok);
			return null;
		} // ExitWriteLock()

		/// <summary>
		/// Builds a DynamicMethod named after the target plus "Stub" whose signature matches the
		/// delegate: enter stubs take the lock and an int and return bool, while exit stubs take
		/// only the lock and return nothing.
		/// </summary>
		private static GeneratedDelegateType GenerateDelegate<GeneratedDelegateType>(
			string targetMethodName,
			bool isEnter
			) where GeneratedDelegateType : class
		{
			// create proxy method
			Type proxyReturnType;
			Type[] proxyParameterTypes;
			Type[] targetParameterTypes;
			if (isEnter)
			{
				proxyReturnType = typeof(bool);
				proxyParameterTypes = new Type[] {typeof(ReaderWriterLockSlimT), typeof(int)};
				// The target is looked up by name with these parameter types, so enter targets
				// must take a single int timeout and exit targets must take no arguments.
				targetParameterTypes = new Type[] {typeof(int)};
			} // if
			else
			{
				// A null return type gives the dynamic method a void return.
				proxyReturnType = null;
				proxyParameterTypes = new Type[] {typeof(ReaderWriterLockSlimT)};
				targetParameterTypes = new Type[] {};
			} // else
			var proxyMethod = new DynamicMethod(targetMethodName + "Stub", proxyReturnType, proxyParameterTypes);
			// Parameter positions here are 1-based, because position 0 stands for the return
			// value.
			proxyMethod.DefineParameter(1, ParameterAttributes.In, "lock");
			if (isEnter)
			{
				proxyMethod.DefineParameter(2, ParameterAttributes.In, "ms");
			} // if

			// create target method information
			var targetMethod = typeof(ReaderWriterLockSlimT).GetMethod(targetMethodName, targetParameterTypes);

			// generate IL to stub method
			var generator = proxyMethod.GetILGenerator();
			// Argument 0 is the lock instance and becomes the receiver of the call, and for enter
			// stubs argument 1, the timeout, is pushed after it.
			generator.Emit(OpCodes.Ldarg_0);
			if (isEnter)
			{
				generator.Emit(OpCodes.Ldarg_1);
			} // if
			// Callvirt dispatches the instance method on the lock, and any bool result stays on
			// the stack for Ret.
			generator.Emit(OpCodes.Callvirt, targetMethod);
			generator.Emit(OpCodes.Ret);

			// return delegate to the proxy method
			return proxyMethod.CreateDelegate(typeof(GeneratedDelegateType)) as GeneratedDelegateType;
		} // GenerateDelegate()

		/// <summary>
		/// These are the delegate shapes the stubs are bound to, and CreateDelegate needs the stub
		/// signature to match them.
		/// </summary>
		private delegate bool TryEnterLockDelegate(ReaderWriterLockSlimT lok, int ms);
		private delegate void ExitLockDelegate(ReaderWriterLockSlimT lok);

		// Specialized by ReaderWriterLockSlimT
		private static TryEnterLockDelegate tryEnterReadLockDelegate;
		private static ExitLockDelegate exitReadLockDelegate;
		private static TryEnterLockDelegate tryEnterUpgradeableReadLockDelegate;
		private static ExitLockDelegate exitUpgradeableReadLockDelegate;
		private static TryEnterLockDelegate tryEnterWriteLockDelegate;
		private static ExitLockDelegate exitWriteLockDelegate;
	} // class ReaderWriterLockSlimProxy
} // namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
