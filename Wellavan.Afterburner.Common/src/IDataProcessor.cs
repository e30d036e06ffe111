/*
 * Contract for a cancellable worker with data and exception callback.
 */
using System;

namespace Wellavan.Afterburner.Common
{
    public interface IDataProcessor<T>
    {
        T Data { get; set; }
        Action<Exception> ExceptionHandler { get; set; }
        void Cancel();
    }
}
