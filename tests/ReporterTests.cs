/*
 * Tests the Reporter end to end. Each test writes per-app-domain data files in the shape the
 * runtime leaves them: binary-serialized lock traces, or plain text lines. It then runs the
 * Reporter under mono and checks the text report written beside the data folder, and which files
 * the Reporter handed to xdg-open. The constructor puts an executable xdg-open script in the
 * test's own temp folder and the Reporter's PATH starts with that folder. The script logs each
 * file it is asked to open to an "opened" file. Opened polls that log, because the Reporter does
 * not wait for the opener to finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Runtime.Features.DeadlockPrediction;
using Xunit;

namespace Wellavan.Afterburner.Tests
{
    /// <summary>
    /// Runs the Reporter as the runtime starts it (mono bin/Wellavan.Afterburner.Reporter.exe), on report
    /// folders in the runtime's format. An xdg-open on PATH records the files the Reporter opens.
    /// </summary>
    public class ReporterTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance for each test, and each instance gets its own Guid-named
        /// folder, so tests never share an opened log or report files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ReporterTests_" + Guid.NewGuid().ToString("N"));

        public ReporterTests()
        {
            Directory.CreateDirectory(_dir);
            // When the script is found through PATH, $0 holds its path, so dirname puts the
            // "opened" log in _dir next to the script; each call appends one line.
            File.WriteAllText(Path.Combine(_dir, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened\"\n");
            // File.WriteAllText does not set the execute bit, and a PATH lookup skips files that
            // are not executable, so chmod is run and awaited before any test starts the Reporter.
            Process.Start("chmod", "+x \"" + Path.Combine(_dir, "xdg-open") + "\"").WaitForExit();
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Starts the Reporter with the given arguments and returns its standard output. The test
        /// fails if the Reporter runs past 60 seconds or ends with another exit code.
        /// </summary>
        private string Reporter(string arguments, int expectedExitCode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono",
                "\"" + Path.Combine(Utils.InstallationPath, "Wellavan.Afterburner.Reporter.exe") + "\" " + arguments);
            // UseShellExecute must be false for both the stdout redirection and the
            // EnvironmentVariables change to take effect.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            // Putting _dir first makes the recording script shadow any real xdg-open, so nothing
            // is actually opened on the machine running the tests.
            startInfo.EnvironmentVariables["PATH"] = _dir + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(60000))
                {
                    // Kill before failing, so a hung Reporter does not outlive the test;
                    // Assert.True(false, ...) throws and ends the method.
                    process.Kill();
                    Assert.True(false, "the Reporter did not end");
                }
                Assert.Equal(expectedExitCode, process.ExitCode);
                return process.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>The files handed to xdg-open, sorted, once the expected number are (the Reporter does not wait for it).</summary>
        private string[] Opened(int expected)
        {
            // Polls every 100 ms for at most about 10 seconds until the log has at least expected
            // lines. With expected 0 the loop does not run, so the result holds only what was
            // logged by then.
            string path = Path.Combine(_dir, "opened");
            for (int i = 0; i < 100 && (File.Exists(path) ? File.ReadAllLines(path).Length : 0) < expected; ++i)
                Thread.Sleep(100);
            string[] opened = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            // Ordinal sorting removes any dependence on the order the openers ran. For example,
            // Deadlock_Prediction.txt sorts before Dispose_Monitoring.txt because 'e' comes before
            // 'i'.
            Array.Sort(opened, StringComparer.Ordinal);
            return opened;
        }

        /// <summary>A thread's trace of taking the locks in the given order, recorded by the runtime.</summary>
        private static ThreadSyncPrimitiveUsageTrace Trace(params string[] locks)
        {
            // The thread is never started; it only gives the trace an owner thread.
            ThreadSyncPrimitiveUsageTrace trace = new ThreadSyncPrimitiveUsageTrace(new Thread(delegate () { }));
            // Each lock is acquired in the given order with a one-line stack naming it. For
            // example, Trace("LockA", "LockB") records Program.TakeLockA() and then
            // Program.TakeLockB().
            foreach (string syncPrimitive in locks)
                trace.AcquiringSyncPrimitives(new object[] { syncPrimitive }, "   at Program.Take" + syncPrimitive + "()");
            // Releasing from the last lock back to the first mirrors nested lock statements, so
            // the trace ends with nothing held.
            for (int index = locks.Length - 1; index >= 0; --index)
                trace.ReleasingSyncPrimitive(locks[index]);
            return trace;
        }

        /// <summary>Writes an app domain's traces as DeadlockPredictionTracer does at process exit.</summary>
        private static void WriteDeadlockData(string dirPath, string appDomainName, params ThreadSyncPrimitiveUsageTrace[] traces)
        {
            // The file holds two serialized objects in sequence, the domain name and then the
            // trace array; readers deserialize them in that same order.
            Directory.CreateDirectory(dirPath);
            using (FileStream file = File.Create(Path.Combine(dirPath, appDomainName + ".dat")))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(file, appDomainName);
                formatter.Serialize(file, traces);
            }
        }

        /// <summary>Writes an app domain's file as DisposeCallMonitor does (WriteLine per line).</summary>
        private static void WriteDisposeData(string dirPath, string appDomainName, params string[] undisposedMessages)
        {
            Directory.CreateDirectory(dirPath);
            // Append mode, first line the domain name, then one line per message. With no messages
            // the file holds only the name, which the Reporter reports as a domain with no
            // undisposed objects.
            using (StreamWriter writer = new StreamWriter(Path.Combine(dirPath, appDomainName + ".txt"), true))
            {
                writer.WriteLine(appDomainName);
                foreach (string message in undisposedMessages)
                    writer.WriteLine(message);
            }
        }

        /// <summary>
        /// Returns the text from the domain's start marker up to, but not including, its end
        /// marker, so assertions about one domain cannot match text written for another.
        /// </summary>
        private static string Section(string report, string appDomainName)
        {
            // If the start marker is missing, IndexOf gives -1 and Substring throws, which fails
            // the test.
            int start = report.IndexOf("AppDomain=" + appDomainName + " start");
            return report.Substring(start, report.IndexOf("AppDomain=" + appDomainName + " end") - start);
        }

        [Fact]
        public void DeadlockReportListsConflictingLockOrdersPerAppDomain()
        {
            string dirPath = Path.Combine(_dir, "Deadlock_Prediction");
            // Conflicting has one trace taking A then B and another taking B then A. Ordered takes
            // A then B in both traces, so only Conflicting should report a conflict.
            WriteDeadlockData(dirPath, "Conflicting", Trace("LockA", "LockB"), Trace("LockB", "LockA"));
            WriteDeadlockData(dirPath, "Ordered", Trace("LockA", "LockB"), Trace("LockA", "LockB"));

            // Without /SILENT the Reporter shows a progress window, as
            // ProgressWindowEndsWithReportsDone does, and that needs a display.
            Reporter("/DEADLOCK=\"" + dirPath + "\" /SILENT", 0);

            string report = File.ReadAllText(dirPath + ".txt");
            string conflicting = Section(report, "Conflicting");
            string ordered = Section(report, "Ordered");
            // The report uses \r\n line ends and a tab before each primitive, written as
            // type=value; here the type is System.String, because the locks are the strings.
            Assert.Contains("acquired synchronization primitives\r\n\tSystem.String=", conflicting);
            Assert.Contains("(LockA)\r\nin a conflicting order.", conflicting);
            Assert.Contains("at Program.TakeLockB()", conflicting);
            Assert.Contains("No conflicts in lock acquisition ordering were found", ordered);
            Assert.DoesNotContain("conflicting order", ordered);
            // Once the text report is written, the Reporter removes the data folder and opens only
            // the report.
            Assert.False(Directory.Exists(dirPath));
            Assert.Equal(new[] { dirPath + ".txt" }, Opened(1));
        }

        [Fact]
        public void DisposeReportListsUndisposedObjectsPerAppDomain()
        {
            string dirPath = Path.Combine(_dir, "Dispose_Monitoring");
            WriteDisposeData(dirPath, "Leaking", "\r\nEncountered undisposed System.IO.MemoryStream constructed by Thread 1 at:\r\n   at Program.Main()\r\n");
            WriteDisposeData(dirPath, "Clean");

            Reporter("/DISPOSE=\"" + dirPath + "\" /SILENT", 0);

            string report = File.ReadAllText(dirPath + ".txt");
            // The message starts with a line break, so a blank line follows the domain header in
            // the report.
            Assert.Contains("report for AppDomain=Leaking start ------\r\n\r\nEncountered undisposed System.IO.MemoryStream", report);
            Assert.Contains("report for AppDomain=Clean start ------\r\nNo undisposed disposable objects were encountered\r\n", report);
            Assert.False(Directory.Exists(dirPath));
            Assert.Equal(new[] { dirPath + ".txt" }, Opened(1));
        }

        [Fact]
        public void ProgressWindowEndsWithReportsDone()
        {
            // Running IntegrationTests' static constructor sets up the display named in its
            // comment, which the progress window needs because /SILENT is absent here.
            RuntimeHelpers.RunClassConstructor(typeof(IntegrationTests).TypeHandle); // the display of its Xvfb
            WriteDeadlockData(Path.Combine(_dir, "Deadlock_Prediction"), "Domain", Trace("LockA", "LockB"), Trace("LockB", "LockA"));

            // /ANY takes the run folder and finds the Deadlock_Prediction subfolder in it, writing
            // Deadlock_Prediction.txt beside that subfolder.
            Reporter("/ANY=\"" + _dir + "\"", 0);

            Assert.Contains("conflicting order", File.ReadAllText(Path.Combine(_dir, "Deadlock_Prediction.txt")));
            Assert.Single(Opened(1));
        }

        /// <summary>As the runtime starts it once Visual Studio was recorded: /VS finds none, so the texts are opened.</summary>
        [Fact]
        public void AnyReportWithNoVisualStudioOpensEveryKindPresentInRunFolder()
        {
            WriteDeadlockData(Path.Combine(_dir, "Deadlock_Prediction"), "Domain", Trace("LockA"));
            WriteDisposeData(Path.Combine(_dir, "Dispose_Monitoring"), "Domain");

            // Each kind of data folder present yields its own report, and both reports are opened,
            // so the log must reach two lines.
            Reporter("/ANY=\"" + _dir + "\" /VS /SILENT", 0);

            Assert.Contains("No conflicts", File.ReadAllText(Path.Combine(_dir, "Deadlock_Prediction.txt")));
            Assert.Contains("No undisposed", File.ReadAllText(Path.Combine(_dir, "Dispose_Monitoring.txt")));
            Assert.Equal(new[] { Path.Combine(_dir, "Deadlock_Prediction.txt"), Path.Combine(_dir, "Dispose_Monitoring.txt") }, Opened(2));
        }

        [Fact]
        public void WaitWaitsForProcessThatIsNotItsChild()
        {
            // sleep is a child of the test process, not of the Reporter, so the Reporter has to
            // wait for it by process id.
            using (Process sleep = Process.Start("sleep", "2"))
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The missing folder makes the Reporter fail with exit code 255. Because more than
                // 1.5 of sleep's 2 seconds pass first, the wait must come before the folder check.
                string output = Reporter("/WAIT=" + sleep.Id + " /DEADLOCK=\"" + Path.Combine(_dir, "missing") + "\" /SILENT", 255);
                Assert.True(stopwatch.Elapsed.TotalSeconds > 1.5, "returned after " + stopwatch.Elapsed);
                Assert.StartsWith("Directory specified for deadlock prediction report does not exist", output);
            }
        }

        [Theory]
        [InlineData("/DISPOSE=/nonexistent/Dispose_Monitoring /SILENT", "Directory specified for dispose monitoring report does not exist")]
        [InlineData("/SILENT", "At least one report must be specified")]
        public void UsageErrorPrintsMessageAndUsage(string arguments, string message)
        {
            // Usage errors end with exit code 255 and print the message, a platform line end, then
            // the usage text, whose own lines end in \r\n.
            string output = Reporter(arguments, 255);

            Assert.StartsWith(message + Environment.NewLine + "Wellavan Afterburner Reporter\r\nUsage: REPORTER", output);
            // Opened(0) returns at once, so this checks that nothing had been logged by the time
            // the Reporter exited.
            Assert.Empty(Opened(0));
        }
    }
}
