namespace Wellavan.Afterburner.Common
{
	/// <summary>
	/// Process-wide flag that runProcess polls, killing the running tool once it is set.
	/// </summary>
	public class CancelState
	{
		// volatile would also give atomic r/w operations on 32bit system,
		// but Interlocked is in this sense guaranteed on all systems
		static int _cancel;

		public static bool Cancel
		{
			get { return _cancel == 1; }
			set { System.Threading.Interlocked.Exchange(ref _cancel, value ? 1 : 0); }
		}
	}
}
