/*
 * Delegate types whose first type parameter is the result type.
 */
namespace Wellavan.Afterburner.Common
{
    public delegate TResult Func<TResult>();
    public delegate TResult Func<TResult, T>(T t);
    public delegate TResult Func<TResult, T1, T2>(T1 t1, T2 t2);
}
