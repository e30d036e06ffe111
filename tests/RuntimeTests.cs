/*
 * Tests the runtime both end to end and in parts. A small child program is compiled once with mcs
 * against copies of the runtime assemblies; it makes the same entry calls the reassembler emits.
 * Each run executes it under mono in its own folder, with a private Mono registry and home. The
 * tests then check what it printed, the data files it left under app/Afterburner, and the
 * arguments it passed to a small Reporter program that only records them. Other tests build
 * wait-for graphs, threads-map class states and forests directly in this process. Programs and
 * ReportRun are Lazy, so the compilation and the shared "report" run happen once per test process;
 * every other mode runs the child again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Wellavan.Afterburner.Runtime;
using Wellavan.Afterburner.Runtime.Features.DeadlockDetection;
using Wellavan.Afterburner.Runtime.Features.DeadlockDetection.SyncPrimitiveState;
using Wellavan.Afterburner.Runtime.Features.DeadlockPrediction;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;
using Wellavan.Afterburner.Runtime.Forest;
using Xunit;
using DetectionThreadState = Wellavan.Afterburner.Runtime.Features.DeadlockDetection.ThreadState;

namespace Wellavan.Afterburner.Tests
{
    /// <summary>
    /// Runs a small program that calls the runtime's entries the way the reassembler's IL does
    /// (compiled here with mcs, run with mono), and checks what it printed and left behind; the
    /// wait-for graph, the threads-map states and the forest are also checked directly.
    /// </summary>
    public class RuntimeTests : IDisposable
    {
        /// <summary>
        /// args[0] picks a scenario. "monitor", "rwlock" and "semaphore" set up waits that can
        /// never end, and Guard prints any exception's type and message. In the two crosswise
        /// modes, Barrier(2) makes both threads hold their first lock before either asks for its
        /// second. "trylock" and the default mode, where args[0] is the installation folder, record
        /// the folder in the registry and switch to other options. Lock wraps Monitor calls the way
        /// the reassembler does: a ThreadInterruptedException becomes ThrowDeadlockException, and
        /// AfterLockExit runs in every case.
        /// </summary>
        const string ChildSource = @"
using System;
using System.Threading;
using Microsoft.Win32;
using Wellavan.Afterburner.Runtime;
using Wellavan.Afterburner.Runtime.Features.DisposeMonitoring;

class Undisposed : IDisposable
{
    readonly DisposeCallMonitor _disposeCallMonitor;
    public Undisposed() { _disposeCallMonitor = new DisposeCallMonitor(this); }
    public void Dispose() { GC.SuppressFinalize(this); }
    ~Undisposed() { _disposeCallMonitor.Undisposed(); }
}

class Child
{
    static AfterburnerOptions O = new AfterburnerOptions(true, false, false, true, false);
    static AfterburnerEntryContext C = new AfterburnerEntryContext(""Child.Main"");

    // What the reassembler puts around a lock statement.
    static void Lock(object obj, ThreadStart body)
    {
        var state = SyncPrimitiveEntries.BeforeLockEnter(obj, new AfterburnerEntryContext(""Child.Lock""), O);
        try
        {
            try
            {
                Monitor.Enter(obj);
                SyncPrimitiveEntries.AfterLockEnter(state, O);
                try { body(); }
                finally { SyncPrimitiveEntries.BeforeLockExit(obj, state, O); Monitor.Exit(obj); }
            }
            catch (ThreadInterruptedException) { SyncPrimitiveEntries.ThrowDeadlockException(state); throw; }
        }
        finally { SyncPrimitiveEntries.AfterLockExit(state, O); }
    }

    static void Guard(ThreadStart body)
    {
        try { body(); }
        catch (Exception e) { Console.WriteLine(e.GetType().Name + "": "" + e.Message); }
    }

    // Both threads end before the program does: Mono can crash aborting a thread that still waits at exit.
    static void Crosswise(ThreadStart one, ThreadStart two)
    {
        Thread first = new Thread(() => Guard(one)) { IsBackground = true }, second = new Thread(() => Guard(two)) { IsBackground = true };
        first.Start();
        second.Start();
        first.Join(30000);
        second.Join(30000);
    }

    // Released in finally, as around any lock, so the other thread goes on and ends.
    static void WriterLocks(ReaderWriterLock first, ReaderWriterLock second, Barrier barrier)
    {
        SyncPrimitiveEntries.AcquireWriterLock(first, -1, C, O);
        try { barrier.SignalAndWait(); SyncPrimitiveEntries.AcquireWriterLock(second, -1, C, O); SyncPrimitiveEntries.ReleaseWriterLock(second, C, O); }
        finally { SyncPrimitiveEntries.ReleaseWriterLock(first, C, O); }
    }

    static void Main(string[] args)
    {
        object a = new object(), b = new object();
        Barrier barrier = new Barrier(2);
        if (args[0] == ""monitor"")
            Crosswise(() => Lock(a, () => { barrier.SignalAndWait(); Lock(b, () => { }); }),
                      () => Lock(b, () => { barrier.SignalAndWait(); Lock(a, () => { }); }));
        else if (args[0] == ""rwlock"")
        {
            ReaderWriterLock x = new ReaderWriterLock(), y = new ReaderWriterLock();
            Crosswise(() => WriterLocks(x, y, barrier), () => WriterLocks(y, x, barrier));
        }
        else if (args[0] == ""semaphore"")
        {
            Semaphore semaphore = SyncPrimitiveEntries.SemaphoreConstructor(0, 2, C, O);
            Thread releaser = new Thread(() => SyncPrimitiveEntries.SemaphoreRelease(semaphore, 2, C, O));
            releaser.Start();
            releaser.Join();
            Guard(() => { for (int i = 0; i < 3; i++) SyncPrimitiveEntries.WaitHandleWaitOne(semaphore, C, O); });
        }
        else if (args[0] == ""trylock"")
        {
            // A thread the runtime does not see holds b, so the TryEnter inside a fails; later the worker takes b, then a.
            Registry.SetValue(@""HKEY_CURRENT_USER\SOFTWARE\Wellavan\Afterburner"", ""InstallationPath"", args[1]);
            O = new AfterburnerOptions(false, true, false, false, false);
            Thread holder = new Thread(() => { lock (b) { barrier.SignalAndWait(); barrier.SignalAndWait(); } });
            holder.Start();
            barrier.SignalAndWait();
            Lock(a, () => Console.WriteLine(""TryEnter: "" + SyncPrimitiveEntries.MonitorTryEnter(b, C, O)));
            barrier.SignalAndWait();
            holder.Join();
            Thread worker = new Thread(() => Lock(b, () => Lock(a, () => { })));
            worker.Start();
            worker.Join();
        }
        else
        {
            // The installation folder and the Visual Studio id, as setup and the add-in record them.
            Registry.SetValue(@""HKEY_CURRENT_USER\SOFTWARE\Wellavan\Afterburner"", ""InstallationPath"", args[0]);
            if (args.Length > 1)
                Registry.SetValue(@""HKEY_CURRENT_USER\SOFTWARE\Wellavan\Afterburner"", ""VSProcessId"", 1);
            O = new AfterburnerOptions(false, true, true, false, false);
            ThreadEntries.EnterMethod(""Child"", ""Main"");
            Lock(a, () => Lock(b, () => { }));
            Thread thread = ThreadEntries.ConstructThread(() =>
            {
                ThreadEntries.EnterMethod(""Child"", ""Worker"");
                Lock(b, () => Lock(a, () => { }));
                ThreadEntries.ExitMethod(""Child"", ""Worker"");
            }, C);
            ThreadEntries.StartThread(thread, C);
            thread.Join();
            new Undisposed();
            new Undisposed().Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            ThreadEntries.ExitMethod(""Child"", ""Main"");
        }
    }
}";

        // Plays the Reporter in the installation folder: records the arguments it was started with.
        const string ReporterSource = @"
class Reporter
{
    static void Main(string[] args)
    {
        System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, ""args.txt""), string.Join(""\n"", args));
    }
}";

        /// <summary>
        /// BuildPrograms deletes this folder first, so leftovers from an earlier test process are
        /// gone before anything new is written.
        /// </summary>
        static readonly string WorkDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RuntimeTests");
        /// <summary>
        /// Lazy's default mode runs the compilation exactly once, even when tests running in
        /// parallel ask for it at the same time.
        /// </summary>
        static readonly Lazy<string> Programs = new Lazy<string>(BuildPrograms);
        /// <summary>
        /// A single report run without the recorded id, whose report folder several tests only
        /// read.
        /// </summary>
        static readonly Lazy<Run> ReportRun = new Lazy<Run>(() => RunChild("report", false));

        /// <summary>
        /// AppDir holds Child.exe and the runtime copies and is the child's working folder. InstDir
        /// holds the Reporter program. ProcessId is the child's id, which comes back as the /WAIT
        /// argument.
        /// </summary>
        class Run
        {
            public string AppDir, InstDir, Output;
            public int ProcessId;
            /// <summary>
            /// The runtime writes one subfolder per feature here, such as Deadlock_Prediction,
            /// Dispose_Monitoring and Threads_Map.
            /// </summary>
            public string ReportDir { get { return Path.Combine(AppDir, "Afterburner"); } }
        }

        static string BuildPrograms()
        {
            // Deleting the old tree also removes run folders from previous processes, so
            // ReadReport's single-file check sees only files from this process.
            if (Directory.Exists(WorkDir))
                Directory.Delete(WorkDir, true);
            string dir = Path.Combine(WorkDir, "programs");
            Directory.CreateDirectory(dir);
            string runtimeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Both assemblies sit beside Child.cs; mcs resolves the -r reference from the working
            // folder, and Common is copied along but not referenced.
            foreach (string dll in new[] { "Wellavan.Afterburner.Runtime.dll", "Wellavan.Afterburner.Common.dll" })
                File.Copy(Path.Combine(runtimeDir, dll), Path.Combine(dir, dll), true);
            File.WriteAllText(Path.Combine(dir, "Child.cs"), ChildSource);
            File.WriteAllText(Path.Combine(dir, "Reporter.cs"), ReporterSource);
            int processId;
            // The compiler's process id is not used; Execute requires the out argument for every
            // call.
            Execute(dir, "mcs", "-out:Child.exe -r:Wellavan.Afterburner.Runtime.dll -r:System.dll Child.cs", null, out processId);
            Execute(dir, "mcs", "-out:Wellavan.Afterburner.Reporter.exe Reporter.cs", null, out processId);
            return dir;
        }

        /// <summary>
        /// Runs a program in dir and returns its standard output. The test fails if the program
        /// hangs past 60 seconds or exits with a nonzero code, and the failure message includes
        /// both output streams.
        /// </summary>
        static string Execute(string dir, string fileName, string arguments, string registryDir, out int processId)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (registryDir != null)
            {
                // Mono keeps HKLM under MONO_REGISTRY_PATH and HKCU under $HOME: the child gets its own.
                startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryDir;
                startInfo.EnvironmentVariables["HOME"] = registryDir;
            }
            Process process = Process.Start(startInfo);
            processId = process.Id;
            // Standard output is drained asynchronously while the process runs, so the child
            // cannot block writing to a full pipe before it exits.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                throw new TimeoutException(fileName + " " + arguments + " hung");
            }
            // After the timed wait succeeds, the parameterless WaitForExit also waits for
            // redirected output to reach its end, so output.Result is complete.
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, fileName + " " + arguments + ": " + output.Result + process.StandardError.ReadToEnd());
            return output.Result;
        }

        /// <summary>
        /// Each mode gets its own run folder, and "report" with the flag gets a separate "-vs"
        /// folder, so runs never share reports or registries.
        /// </summary>
        static Run RunChild(string mode, bool visualStudio)
        {
            string programs = Programs.Value;
            string runDir = Path.Combine(WorkDir, mode + (visualStudio ? "-vs" : ""));
            var run = new Run { AppDir = Path.Combine(runDir, "app"), InstDir = Path.Combine(runDir, "inst") };
            Directory.CreateDirectory(run.AppDir);
            Directory.CreateDirectory(run.InstDir);
            foreach (string file in new[] { "Child.exe", "Wellavan.Afterburner.Runtime.dll", "Wellavan.Afterburner.Common.dll" })
                File.Copy(Path.Combine(programs, file), Path.Combine(run.AppDir, file), true);
            // The Reporter program goes only into the installation folder, so args.txt can appear
            // only there, and ReporterArguments reads it from there.
            File.Copy(Path.Combine(programs, "Wellavan.Afterburner.Reporter.exe"), Path.Combine(run.InstDir, "Wellavan.Afterburner.Reporter.exe"), true);
            // For example, "report" with the flag runs "Child.exe <inst> vs", and "trylock" runs
            // "Child.exe trylock <inst>". The child only checks that a second argument exists.
            string arguments = "Child.exe " + (mode == "report" ? run.InstDir + (visualStudio ? " vs" : "") : mode + " " + run.InstDir);
            // The registry folder is per run, so the installation path and id written by one run
            // never reach another.
            run.Output = Execute(run.AppDir, "mono", arguments, Path.Combine(runDir, "registry"), out run.ProcessId);
            return run;
        }

        /// <summary>
        /// Requires exactly one file with the extension in the feature's folder and returns its two
        /// objects in order: the domain name first, then the feature's array.
        /// </summary>
        static object[] ReadReport(Run run, string feature, string extension)
        {
            string[] files = Directory.GetFiles(Path.Combine(run.ReportDir, feature), "*" + extension);
            Assert.Single(files);
            using (FileStream stream = File.OpenRead(files[0]))
            {
                var formatter = new BinaryFormatter();
                return new[] { formatter.Deserialize(stream), formatter.Deserialize(stream) };
            }
        }

        static string ReporterArguments(Run run)
        {
            string argsPath = Path.Combine(run.InstDir, "args.txt");
            // args.txt may appear only after the child has exited. The loop polls for about 10
            // seconds; if the file is still missing, ReadAllText throws. Arguments in the file are
            // joined with \n.
            for (int i = 0; i < 100 && !File.Exists(argsPath); i++)
                System.Threading.Thread.Sleep(100);
            return File.ReadAllText(argsPath);
        }

        [Fact]
        public void DeadlockDetection_LocksTakenInOppositeOrder_ThrowDeadlockExceptionWithCycleReport()
        {
            // The two threads take a and b in opposite order after the barrier. Detection turns
            // the blocked wait into a DeadlockException, which Guard prints starting with its type
            // name.
            string output = RunChild("monitor", false).Output;

            Assert.StartsWith("DeadlockException: Thread ", output);
            Assert.Contains(" entered a cycle by waiting\r\n", output);
            Assert.Contains("for System.Object=0x", output);
            Assert.Contains("which, in turn, waits", output);
            Assert.Contains("which completes the cycle.", output);
            Assert.Contains("at Child.Lock", output);
            // The printed report must come from the detector, not from the runtime's own failure
            // message.
            Assert.DoesNotContain("Afterburner runtime failure", output);
        }

        [Fact]
        public void DeadlockDetection_ReaderWriterLockWriters_ThrowDeadlockExceptionNamingWriterLocks()
        {
            string output = RunChild("rwlock", false).Output;

            Assert.StartsWith("DeadlockException: Thread ", output);
            // Writer-lock waits are reported by the kind of lock, not just by the object.
            Assert.Contains("for writer lock of System.Threading.ReaderWriterLock=0x", output);
            Assert.Contains("which writer lock was acquired", output);
        }

        [Fact]
        public void DeadlockDetection_SemaphoreNobodyAliveCanRelease_ThrowDeadlockException()
        {
            // The releaser gave two counts in one Release(2) and ended; the third wait can never end.
            string output = RunChild("semaphore", false).Output;

            Assert.StartsWith("DeadlockException: The following thread is waiting for System.Threading.Semaphore=0x", output);
            Assert.Contains("However, there are no alive non-blocked threads left", output);
            Assert.Contains("is no longer alive", output);
        }

        [Fact]
        public void DeadlockPrediction_AtExit_WritesTracesWithConflictingOrder()
        {
            // The shared report run's single .dat file: the domain name, then one trace per
            // thread.
            object[] report = ReadReport(ReportRun.Value, "Deadlock_Prediction", ".dat");
            var traces = (ThreadSyncPrimitiveUsageTrace[])report[1];
            var message = new StringBuilder();

            Assert.Equal("0 [Child.exe]", report[0]);
            Assert.Equal(2, traces.Length);
            // One trace is main's a then b and the other the worker's b then a, so comparing them
            // finds a conflict and describes it in message.
            Assert.True(traces[0].Compare(traces, 1, message));
            Assert.Contains("acquired synchronization primitives\r\n\tSystem.Object=0x", message.ToString());
            Assert.Contains("in a conflicting order.", message.ToString());
        }

        [Fact]
        public void DisposeMonitoring_AtExit_ReportsOnlyTheUndisposedObject()
        {
            // The file name is the domain name written in the file with the space removed.
            string report = File.ReadAllText(Path.Combine(ReportRun.Value.ReportDir, "Dispose_Monitoring", "0[Child.exe].txt"));

            Assert.StartsWith("0 [Child.exe]", report);
            // Splitting on the message and skipping the text before the first match counts the
            // occurrences. There is one, because the second Undisposed was disposed and suppressed
            // its finalizer.
            Assert.Single(report.Split(new[] { "Encountered undisposed Undisposed=0x" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("constructed by Thread 1 at:\r\n  at Child.Main", report);
        }

        [Fact]
        public void ThreadsMap_AtExit_WritesEachThreadWithItsClassesAndTouchedObjects()
        {
            object[] report = ReadReport(ReportRun.Value, "Threads_Map", ".dat");
            var threads = (Runtime.Features.ThreadsMap.ThreadState[])report[1];

            // Only threads that entered a method through ThreadEntries are mapped, sorted by name
            // here so the check does not depend on the order they were written.
            Assert.Equal(new[] { "Child.Main()", "Child.Worker()" }, threads.Select(t => t.FirstEntryMethodName).OrderBy(n => n));
            Runtime.Features.ThreadsMap.ThreadState main = threads.Single(t => t.FirstEntryMethodName == "Child.Main()");
            ClassState child = main.Single().Item2;
            // The key joins the domain name and the class name with an underscore.
            Assert.Equal("0 [Child.exe]_Child", child.Key);
            // Main locked a and b once each, then constructed and started the worker, giving two
            // AcquireRelease entries and one entry that combines Construct and Start.
            Assert.Equal("AcquireRelease;AcquireRelease;Construct, Start",
                string.Join(";", child.LocalEnumerator.Select(s => s.Operations).OrderBy(o => o)));
        }

        [Fact]
        public void ReporterStarter_AtExit_StartsReporterFromInstallationFolderForReportFolder()
        {
            Run run = ReportRun.Value;

            // The Reporter is started with the report folder as /ANY and the child's own process
            // id as /WAIT, one argument per line. There is no /VS, because this run recorded no
            // id.
            Assert.Equal("/ANY=" + run.ReportDir + "\n/WAIT=" + run.ProcessId, ReporterArguments(run));
        }

        [Fact]
        public void ReporterStarter_VisualStudioIdRecorded_AddsVS()
        {
            // The extra argument makes the child record VSProcessId in its private registry, which
            // adds /VS as the last argument.
            Run run = RunChild("report", true);

            Assert.Equal("/ANY=" + run.ReportDir + "\n/WAIT=" + run.ProcessId + "\n/VS", ReporterArguments(run));
        }

        [Fact]
        public void DeadlockPrediction_TryEnterThatFailed_RecordsNoAcquisition()
        {
            // The holder thread takes b with a plain lock the runtime does not see, so main's
            // TryEnter on b inside a fails. After the holder ends, the worker takes b then a.
            Run run = RunChild("trylock", false);
            var traces = (ThreadSyncPrimitiveUsageTrace[])ReadReport(run, "Deadlock_Prediction", ".dat")[1];

            Assert.Equal("TryEnter: False", run.Output.Trim());
            Assert.Equal(2, traces.Length);
            // The failed TryEnter left no b under a in main's trace, so main's order and the
            // worker's b-then-a order do not conflict.
            Assert.False(traces[0].Compare(traces, 1, new StringBuilder()));
        }

        // Wait-for graphs as the deadlock monitor builds them, for threads that stay alive until the test ends or have ended.
        readonly System.Threading.ManualResetEvent testEnd = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Sets testEnd so every alive graph thread this test started can return.
        /// </summary>
        public void Dispose()
        {
            testEnd.Set();
        }

        /// <summary>
        /// An alive thread blocks on testEnd until Dispose. An ended thread is joined first, so the
        /// state is built for a thread that is no longer running.
        /// </summary>
        DetectionThreadState GraphThread(bool alive)
        {
            var thread = new System.Threading.Thread(() => { if (alive) testEnd.WaitOne(); }) { IsBackground = true };
            thread.Start();
            if (!alive)
                thread.Join();
            return new DetectionThreadState(thread);
        }

        /// <summary>
        /// A semaphore created with no free count, so only a recorded release could let a waiter
        /// through.
        /// </summary>
        static SemaphoreState EmptySemaphore()
        {
            return new SemaphoreState(new System.Threading.Semaphore(0, 1), 0, 1, null);
        }

        /// <summary>
        /// Records the wait on both sides of the graph: the semaphore lists the thread as waiting,
        /// and the thread lists the semaphore as what it waits for.
        /// </summary>
        static void Wait(DetectionThreadState thread, SemaphoreState semaphore)
        {
            semaphore.SetWaitingThread(thread);
            thread.SetWaitingForSyncPrimitives(new System.Collections.Generic.List<ISyncPrimitiveState> { semaphore }, true, "");
        }

        [Fact]
        public void DeadlockDetection_SemaphoreWait_NoDeadlockWhileAClientMayStillRelease()
        {
            var traverser = new WaitForGraphTraverser();
            int one = 1;

            // Only waiters were seen, as before a producer's first release; none of them ended.
            SemaphoreState semaphore = EmptySemaphore();
            DetectionThreadState start = GraphThread(true);
            Wait(GraphThread(true), semaphore);
            Wait(start, semaphore);
            // Every thread seen by the semaphore is still alive, so the traverser reports no
            // deadlock.
            Assert.Null(traverser.GetDeadlockedThreadStates(start));

            // A client that ended comes before a live one that does not wait and can still release.
            semaphore = EmptySemaphore();
            start = GraphThread(true);
            // The releaser that ended is recorded first, so the traverser must look past it to the
            // live releaser, which does not wait and can still release.
            semaphore.SetReleasingThread(GraphThread(false), ref one, null);
            semaphore.SetReleasingThread(GraphThread(true), ref one, null);
            Wait(start, semaphore);
            Assert.Null(traverser.GetDeadlockedThreadStates(start));
        }

        [Fact]
        public void DeadlockDetection_WaitForACycleOfOtherThreads_IsADeadlock()
        {
            // Each of two threads took one semaphore and waits for the other's; a third waits for the first one.
            SemaphoreState first = EmptySemaphore(), second = EmptySemaphore();
            DetectionThreadState start = GraphThread(true), one = GraphThread(true), two = GraphThread(true);
            first.SetAcquiringThread(one, 1, "");
            second.SetAcquiringThread(two, 1, "");
            Wait(one, second);
            Wait(two, first);
            Wait(start, first);

            // one waits for second, held by two, and two waits for first, held by one. start is
            // outside that cycle but waits for first, and it is still reported as deadlocked.
            Assert.NotNull(new WaitForGraphTraverser().GetDeadlockedThreadStates(start));
            // A new traverser for each call keeps the report from depending on the earlier query.
            Assert.Contains("which completes the cycle.", new WaitForGraphTraverser().GetDeadlockReport(start));
        }

        [Fact]
        public void ThreadsMap_ClassEnteredAgainWhileInside_CountsTheOuterVisitOnce()
        {
            var classState = new ClassState("Child");

            // The outer visit spans the 300 ms sleep, and the inner EnterClass happens while the
            // class is still entered.
            classState.EnterClass(0);
            System.Threading.Thread.Sleep(300);
            classState.EnterClass(2);
            classState.ExitMethod("Inner", 2);
            classState.ExitClass();
            classState.ExitMethod("Outer", 0);
            classState.ExitClass();

            // The lower bound leaves room for timer granularity below the sleep, and the upper
            // bound leaves room for a slow machine.
            Assert.InRange(classState.TimeSpent, TimeSpan.FromMilliseconds(290), TimeSpan.FromMilliseconds(3000));
        }

        [Fact]
        public void ThreadsMap_ThreadOperations_KeepFlagsOfEmptyContextsAndOfClonedGroups()
        {
            // With null contexts and an empty set, the flags given at construction must come back
            // unchanged.
            Assert.Equal(Operation.Start, new ThreadOperations(null, null, Operation.Start, new Runtime.HashSet<string>()).Operations);

            // Both threads lock a and b alike, so the global class groups them.
            var threads = (Runtime.Features.ThreadsMap.ThreadState[])ReadReport(ReportRun.Value, "Threads_Map", ".dat")[1];
            // The Reset calls clear the static class, shared-object and thread state, so Globalize
            // builds the global view from these threads alone.
            ClassState.Reset();
            SharedObjectState.Reset();
            Runtime.Features.ThreadsMap.ThreadState.Reset();
            foreach (Runtime.Features.ThreadsMap.ThreadState thread in threads)
                thread.Globalize();
            ClassState child = ClassState.GlobalClasses.Values.Single();
            child.GroupSharedObjects();
            // Both threads touched a and b alike, so grouping yields exactly one group, and the
            // test checks a clone of it.
            SharedObjectState group = child.OfType<SharedObjectGroupState>().Single().Clone();

            // The clone must still report the first thread's AcquireRelease within the Child
            // class.
            Assert.Equal(Operation.AcquireRelease, group.GetThreadOperations(threads[0].Key, child.Key).Operations);
        }

        [Fact]
        public void ThreadsMap_ThreadStateSerialized_RecordsAndSerializesAgainUnderTheSameKey()
        {
            var state = new Runtime.Features.ThreadsMap.ThreadState();
            var formatter = new BinaryFormatter();
            state.EnterMethod("Child", "Main");

            // Serializing before and after touching a shared object must leave the thread's key as
            // it was.
            formatter.Serialize(new MemoryStream(), state);
            object key = state.Key;
            state.TouchSharedObject(new object(), Operation.AcquireRelease, new AfterburnerEntryContext("Child.Main"));
            formatter.Serialize(new MemoryStream(), state);

            Assert.Equal(key, state.Key);
        }

        /// <summary>
        /// Round-trips a forest of root classes through BinaryFormatter, so each test browses a
        /// deserialized copy.
        /// </summary>
        static Forest<string, ClassState> BrowsableForest(params string[] roots)
        {
            var forest = new Forest<string, ClassState>();
            foreach (string root in roots)
                forest.AddChild(null, new ClassState(root));
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, forest);
            stream.Position = 0;
            return (Forest<string, ClassState>)new BinaryFormatter().Deserialize(stream);
        }

        [Fact]
        public void Forest_PathsBrowsedAgain_StartOverOrReplayEachPathOnce()
        {
            // paths comes from a fresh forest. After GetFirstPath starts browsing another forest,
            // every ToString call must still give that same text, and an empty forest gives an
            // empty string each time.
            string paths = BrowsableForest("A", "B").ToString();
            Forest<string, ClassState> forest = BrowsableForest("A", "B"), empty = BrowsableForest();

            forest.GetFirstPath();
            Assert.Equal(paths, forest.ToString());
            Assert.Equal(paths, forest.ToString());
            Assert.Equal("", empty.ToString());
            Assert.Equal("", empty.ToString());
        }

        [Fact]
        public void ArrayKey_ComparedWithNull_IsNotEqual()
        {
            var key = new ArrayKey<string>(new[] { "a" });

            // Comparing with a null operand must give false for == and true for !=, without
            // throwing.
            Assert.False(key == null);
            Assert.True(key != null);
        }
    }
}
