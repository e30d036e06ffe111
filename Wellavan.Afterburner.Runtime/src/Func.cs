/*
 * Delegate taking one argument of type T and returning a TResult.
 */
namespace Wellavan.Afterburner.Runtime
{
    public delegate TResult Func<T, TResult>(T arg);
}
