/*
 * Declares result-returning delegates whose result type parameter comes first, unlike System.Func.
 */
using System;

namespace Wellavan.Afterburner.Runtime.Concurrent
{
  public delegate TResult Func<TResult>();
  public delegate TResult Func<TResult, T>(T t);
  public delegate TResult Func<TResult, T1, T2>(T1 t1, T2 t2);
}
