/*
 * Immutable pair of a lock cookie type and a reentrancy count, both set once at construction.
 */
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState
{
	internal class LockCookieState
	{
		public readonly LockCookieType Type;
		public readonly int ReentrancyCount;

		public LockCookieState(LockCookieType type, int reentrancyCount)
		{
			Type = type;
			ReentrancyCount = reentrancyCount;
		}
	}
}
