using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Runtime
{
    /// <summary>
    /// Starts the Reporter from the installation folder when the instrumented process exits, once
    /// per process, for the report folder the features write into.
    /// </summary>
    internal static class ReporterStarter
    {
        private const string REPORTER_FILE_NAME = "Wellavan.Afterburner.Reporter.exe";
        private const string MUTEX_NAME_PREFIX = "Wellavan_Afterburner_Reporter_PID_";

        private static readonly object _lock = new object();
        /// <summary>
        /// Named per process id, so only the first app domain of the process schedules the Reporter.
        /// </summary>
        private static Mutex _scheduledMutex;

        /// <summary>
        /// Called from the static constructors of the reporting features; never throws.
        /// </summary>
        public static void Schedule()
        {
            try
            {
                lock (_lock)
                {
                    if (_scheduledMutex != null)
                        return;

                    bool createdNew;
                    _scheduledMutex = new Mutex(false, MUTEX_NAME_PREFIX + Process.GetCurrentProcess().Id, out createdNew);
                    if (createdNew)
                        AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
                }
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ReporterStarter.Schedule", true);
            }
        }

        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            try
            {
                // The Reporter waits for this process to end before it reads the report folder.
                string arguments = "/ANY=\"" + RunTimeLogger.RuntimeDirPath + "\" /WAIT=" + Process.GetCurrentProcess().Id;
                if (IsVisualStudioProcessIdRecorded())
                    arguments += " /VS";

                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Common.Utils.InstallationPath, REPORTER_FILE_NAME), arguments);
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Utils.LogInternalException(ex, "ReporterStarter.CurrentDomain_ProcessExit", true);
            }
        }

        private static bool IsVisualStudioProcessIdRecorded()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.AFTERBURNER_REGISTRY_KEY))
            {
                return key != null && key.GetValue(Constants.AFTERBURNER_VS_PROCESS_ID_REGISTRY_NAME) != null;
            }
        }
    }
}
