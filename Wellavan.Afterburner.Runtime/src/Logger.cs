/*
 * Appends internal error reports to Runtime.log in an Afterburner folder beside the entry
 * assembly, and writes status lines to the console. A named mutex keyed by the process ID
 * serializes log writes and the one-time setup of the folder and file. The folder and file are
 * created on first use, and the file is opened for appending. Each report carries the time, the
 * assembly's informational and release versions, the message, the exception and its inner
 * exception, and optional dumps of lock and thread states. When writing fails, a message box shows
 * the text instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Wellavan.Afterburner.Runtime.Features.DeadlockDetection;
using ThreadState = Wellavan.Afterburner.Runtime.Features.DeadlockDetection.ThreadState;

namespace Wellavan.Afterburner.Runtime
{
    class RunTimeLogger
    {
        private const string RUNTIME_DIR_NAME = "Afterburner";
        private const string LOG_FILE_NAME = "Runtime.log";
        private const string MUTEX_NAME_PREFIX = "Wellavan_Afterburner_PID_";

        /// <summary>
        /// Because the name carries the process ID, every AppDomain in this process that loads this
        /// class opens the same mutex, while separate processes get separate ones.
        /// </summary>
        private static readonly Mutex _mutex = new Mutex(false, MUTEX_NAME_PREFIX + Process.GetCurrentProcess().Id);

        private static string _informationalVersion;
        private static string _releaseVersion;

        private static string _runtimeDirPath;
        private static StreamWriter _logFileStream;

        public static void LogException(string message, Exception ex)
        {
            // No state dumps: both dictionaries are null, so only the exception parts are written.
            LogException(message, ex, null, null);
        }

        public static void LogException(
                string message, Exception ex,
                Dictionary<Object, Features.DeadlockDetection.SyncPrimitiveState.ISyncPrimitiveState> csStates, Dictionary<Thread, ThreadState> threadStates)
        {
            StringBuilder entry = new StringBuilder(1024);
            // The wait happens before the try, so the finally releases the mutex only after it was
            // acquired.
            _mutex.WaitOne();

            try
            {
                InitializeRuntimeDir();
                entry.Append("--------------------------------------------------------------------------\r\n");
                entry.Append("Time: " + DateTime.Now + "\r\n");
                entry.Append("Informational Version: " + InformationalVersion + "\r\n");
                entry.Append("Release Version: " + ReleaseVersion + "\r\n");
                entry.Append("Message: " + message + "\r\n\r\n");
                entry.Append("Exception: " + ex.Message + "\r\n\r\n");
                entry.Append("Stack:\r\n" + ex.StackTrace + "\r\n\r\n");
                if (ex.InnerException != null)
                {
                    entry.Append("Inner exception: " + ex.InnerException.Message + "\r\n\r\n");
                    entry.Append("Inner exception stack:\r\n" + ex.InnerException.StackTrace + "\r\n\r\n");
                }

                // Each section is skipped when its dictionary is null or empty, and each state is
                // written through its ToString.
                if (csStates != null && csStates.Count > 0)
                {
                    entry.Append("CSState list:\r\n\r\n");
                    foreach (Features.DeadlockDetection.SyncPrimitiveState.ISyncPrimitiveState csState in csStates.Values)
                    {
                        entry.Append(csState);
                        entry.Append("\r\n\r\n");
                    }
                    entry.Append("\r\n\r\n");
                }

                if (threadStates != null && threadStates.Count > 0)
                {
                    entry.Append("ThreadState list:\r\n\r\n");
                    foreach (ThreadState threadState in threadStates.Values)
                    {
                        entry.Append(threadState);
                        entry.Append("\r\n\r\n");
                    }
                    entry.Append("\r\n\r\n");
                }

                entry.Append("\r\n\r\n");
                _logFileStream.Write(entry.ToString());
                // Flushed per entry so a report is on disk even if the process ends right after.
                _logFileStream.Flush();
            }
            catch
            {
                // The box shows whatever part of the entry was built before the failure.
                MessageBox.Show(
                    "Wellavan Afterburner failed to log an internal error:" + "\r\n\r\n" + entry,
                    "Wellavan Afterburner Runtime", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        public static void ConsoleWriteLine(string message)
        {
            try
            {
                // A null message prints as an empty line.
                if (message == null) message = "";
                Console.WriteLine(message);
            }
            catch
            {
                MessageBox.Show(
                    "Wellavan Afterburner Runtime encountered internal error:" + "\r\n\r\n" + message ,
                    "Wellavan Afterburner Runtime", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serializes the one-time reading of both version strings, which both properties share.
        /// </summary>
        private static object _versionsLock = new object();

        public static string InformationalVersion
        {
            get
            {
                lock (_versionsLock)
                {
                    InitVersions();
                    return _informationalVersion;
                }
            }
        }

        private static void InitVersions()
        {
            Assembly assembly;
            object[] attributes;
            // The informational version doubles as the initialized flag; both strings are read
            // once from the assembly containing this code and then cached.
            if (string.IsNullOrEmpty(_informationalVersion))
            {
                assembly = Assembly.GetExecutingAssembly();
                attributes = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                _informationalVersion = ((AssemblyInformationalVersionAttribute) attributes[0]).InformationalVersion;

                _releaseVersion = assembly.GetName().Version.ToString();
            }
        }

        public static string ReleaseVersion
        {
            get
            {
                lock (_versionsLock)
                {
                    InitVersions();
                    return _releaseVersion;
                }
            }
        }

        public static string RuntimeDirPath
        {
            get
            {
                // The mutex is taken because InitializeRuntimeDir sets shared static fields, and
                // LogException calls it under the same mutex.
                _mutex.WaitOne();
                try
                {
                    InitializeRuntimeDir();
                    return _runtimeDirPath;
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }

        private static void InitializeRuntimeDir()
        {
            // Set on the first call, so later calls reuse the existing path and writer;
            // CreateDirectory does nothing if the folder already exists.
            if (!string.IsNullOrEmpty(_runtimeDirPath)) return;

            string targetDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            _runtimeDirPath = Path.Combine(targetDirectory, RUNTIME_DIR_NAME);
            Directory.CreateDirectory(_runtimeDirPath);
            // The second argument opens the file for appending, so entries from earlier runs are
            // kept.
            _logFileStream = new StreamWriter(Path.Combine(_runtimeDirPath, LOG_FILE_NAME), true);
        }
    }
}
