/*
 * Reports objects whose Dispose was not called by appending the construction-time message of a
 * DisposeNotCalledException to a per-app-domain text file. The static constructor creates
 * Dispose_Monitoring/<app domain file name>.txt, writes the app domain name as a header line,
 * schedules the reporter and hooks ProcessExit. Instances capture the exception when constructed.
 * Undisposed, and the finalizer of DisposeCallMonitorForStruct, later pass it to
 * ReportUndisposedObject. Once the process starts exiting, reports are dropped.
 */
using System;
using System.IO;

namespace Wellavan.Afterburner.Runtime.Features.DisposeMonitoring
{
    public class DisposeCallMonitor
    {

        static private string reportFilePath;
        /// <summary>
        /// Set by the ProcessExit handler. After that, ReportUndisposedObject writes nothing.
        /// </summary>
        static private bool processExiting = false;

        // ---------- construction ----------
        static DisposeCallMonitor()
        {
            try
            {
                // create the report file
                String disposeMonitoringDirPath = Path.Combine(RunTimeLogger.RuntimeDirPath, "Dispose_Monitoring");

                Directory.CreateDirectory(disposeMonitoringDirPath);
                reportFilePath = Path.Combine(disposeMonitoringDirPath, Utils.GetAppDomainFileName() + ".txt");

                // Opens in append mode, so several runs or app domains sharing a file name add to
                // the same file.
                using (StreamWriter streamWriter = new StreamWriter(reportFilePath, true))
                {
                    streamWriter.WriteLine(Utils.GetAppDomainName());
                }
                ReporterStarter.Schedule();

                // add process exit handler
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            }
            catch (Exception e)
            {
                Utils.LogInternalException(e, "DisposeCallMonitor.cctor", true); 
            }
        }

        /// <summary>
        /// Holds the call stack captured when the monitor was built. It stays null if that capture
        /// threw.
        /// </summary>
        private readonly DisposeNotCalledException _exception;

        public DisposeCallMonitor(object instance)
        {
            try
            {
                //save the constructor call stack as record of constructor execution
                _exception = new DisposeNotCalledException(instance);
            }
            catch (Exception e)
            {
                Utils.LogInternalException(e, "DisposeCallMonitor..ctor");
            }
        }

        /// <summary>
        /// Writes one report per call, so calling it twice records the same construction twice.
        /// </summary>
        public void Undisposed()
        {
            ReportUndisposedObject(_exception);
        }

        internal static void ReportUndisposedObject(DisposeNotCalledException undisposedException)
        {
            try
            {
                if (!processExiting)
                {
                    // limited number of reports (equal to the number of encounters of the constructor) in GC report file
                    using (StreamWriter streamWriter = new StreamWriter(reportFilePath, true))
                    {
                        streamWriter.WriteLine(undisposedException.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Can be called from DisposeCallMonitorForStruct's finalizer, where using Utils.LogInternalException is the right way.
                Utils.LogInternalException(e, "DisposeCallMonitor.ReportUndisposedObject");
            }
        }

        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            processExiting = true;
        }
    }
}
