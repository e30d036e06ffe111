/*
 * Reports an undisposed instance from the finalizer: Dispose suppresses finalization, so only
 * objects never disposed reach the report. The construction stack is captured up front as a
 * DisposeNotCalledException and passed to DisposeCallMonitor.ReportUndisposedObject.
 */
using System;

namespace Wellavan.Afterburner.Runtime.Features.DisposeMonitoring
{
    public class DisposeCallMonitorForStruct : IDisposable
    {
        private readonly DisposeNotCalledException _exception;

        public DisposeCallMonitorForStruct(object instance)
        {
            try
            {
                //save the constructor call stack as record of constructor execution
                _exception = new DisposeNotCalledException(instance);
            }
            catch (Exception e)
            {
                Utils.LogInternalException(e, "DisposeCallMonitorForStruct..ctor");
            }
        }

        public void Dispose()
        {
            try
            {
                // Without this call, the finalizer would run and report even disposed instances.
                GC.SuppressFinalize(this);
            }
            catch (Exception e)
            {
                Utils.LogInternalException(e, "DisposeCallMonitorForStruct.Dispose");
            }
        }

        /// <summary>
        /// Runs on the finalizer thread, so the report honours DisposeCallMonitor's process-exit
        /// cutoff and logs its own failures.
        /// </summary>
        ~DisposeCallMonitorForStruct()
        {
            DisposeCallMonitor.ReportUndisposedObject(_exception);
        }
    }
}
