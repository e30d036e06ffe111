namespace Wellavan.Afterburner.Runtime.Concurrent
{
    /// <summary>
    /// The deadlock monitor's queue; the framework's lock-free queue does the work.
    /// </summary>
    public class ConcurrentQueue<T> : System.Collections.Concurrent.ConcurrentQueue<T>
    {
    }
}
