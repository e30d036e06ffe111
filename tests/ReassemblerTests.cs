/*
 * Rewrites small compiled programs with the Reassembler and runs them under mono to check the
 * result. The base program is compiled once per process into a fresh work folder, and each test
 * copies it into a folder of its own, so reports and temp files never mix between tests.
 * Instrument applies features and removes temp files, and Execute runs any tool with both output
 * streams captured and a one-minute limit. The tests cover reports per feature, the deadlock
 * exception, refusal to rewrite twice, temp file removal, the names the threads map records, and
 * tool failures passed on as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Reassembler;
using Xunit;

namespace Wellavan.Afterburner.Tests
{
    /// <summary>
    /// Rewrites a small net48 program (compiled here with mcs) in place, as the Integration calls
    /// the Reassembler, through the ildasm/ilasm stand-ins found from the registry (setup.sh), then
    /// runs it under Mono against the runtime in the installation folder.
    /// </summary>
    [Collection("CancelState")]
    public class ReassemblerTests
    {
        const string ProgramSource = @"
using System;
using System.Threading;

class Resource : IDisposable
{
    public void Dispose() { }
}

static class Program
{
    static readonly object A = new object(), B = new object();

    static void AThenB(int pause) { lock (A) { Thread.Sleep(pause); lock (B) { } } }
    static void BThenA(int pause) { lock (B) { Thread.Sleep(pause); lock (A) { } } }

    // With 'deadlock' the two threads hold one lock each and wait for the other's; otherwise they
    // take the locks in opposite order one after the other.
    static void Main(string[] args)
    {
        bool deadlock = args.Length > 0;
        int pause = deadlock ? 500 : 0;
        new Resource();
        Thread first = new Thread(() => AThenB(pause)), second = new Thread(() => BThenA(pause));
        first.Start();
        if (!deadlock) first.Join();
        second.Start();
        first.Join();
        second.Join();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Console.WriteLine(""done"");
    }
}";

        /// <summary>
        /// The threads map names the thread of each Start and the object of each Monitor call from
        /// the instructions that load it; a branch over a rewritten call lands after it.
        /// </summary>
        const string ContextProgramSource = @"
using System;
using System.Threading;

static class Program
{
    static void Run() { }

    static void StartSecond(string name, System.Collections.Generic.Dictionary<string, int> counts, Thread thread, bool start)
    {
        if (start) thread.Start();
        Console.WriteLine(name);
    }

    static void Main()
    {
        Monitor.Enter(""a\""b"");
        Monitor.Exit(""a\""b"");
        Thread started = new Thread(Run), skipped = new Thread(Run);
        StartSecond(""started"", null, started, true);
        StartSecond(""skipped"", null, skipped, false);
        started.Join();
        Console.WriteLine(skipped.ThreadState);
    }
}";

        /// <summary>
        /// Every feature at once; its integer value also names the folders of the tests that use
        /// it.
        /// </summary>
        const ReassemblerFeature All = ReassemblerFeature.DisposeMonitoring | ReassemblerFeature.DeadlockDetection
            | ReassemblerFeature.DeadlockPrediction | ReassemblerFeature.ThreadsMap;

        /// <summary>
        /// Deleted and made again by the first Compile of each process.
        /// </summary>
        static readonly string WorkDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReassemblerTests");
        /// <summary>
        /// Compiles on first use only, so all tests in one process share one build.
        /// </summary>
        static readonly Lazy<string> Compiled = new Lazy<string>(Compile);

        class Output : IUserOutput
        {
            public void WriteLine(string message) { Console.WriteLine(message); }
        }

        static string Compile()
        {
            // Removes folders left by an earlier run before compiling.
            if (Directory.Exists(WorkDir))
                Directory.Delete(WorkDir, true);
            Directory.CreateDirectory(WorkDir);
            File.WriteAllText(Path.Combine(WorkDir, "Program.cs"), ProgramSource);
            int exitCode;
            // Builds against the 4.8 profile; on failure the compiler output becomes the assertion
            // message.
            string output = Execute(WorkDir, "mcs", "-sdk:4.8 -out:Program.exe Program.cs", out exitCode);
            Assert.True(exitCode == 0, output);
            return Path.Combine(WorkDir, "Program.exe");
        }

        /// <summary>A fresh copy of the program in its own folder.</summary>
        static string CopyProgram(string name)
        {
            string program = Compiled.Value;
            string dir = Path.Combine(WorkDir, name);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "Program.exe");
            // Overwrite is set, so a copy already in that folder is replaced.
            File.Copy(program, path, true);
            return path;
        }

        static Reassembler.Reassembler NewReassembler(string assemblyPath)
        {
            // A canceled build elsewhere in this process leaves the flag set; a build starts with it clear.
            CancelState.Cancel = false;
            return new Reassembler.Reassembler(null, assemblyPath, FrameworkUtilFacade.DOTNET48, true, false,
                FrameworkUtilFacade.DEFAULT_BASE_ADDRESS, FrameworkUtilFacade.DEFAULT_FILE_ALLIGNMENT,
                FrameworkUtilFacade.PlatformTarget.AnyCPU, FrameworkUtilFacade.DebugInfo.none, null, null, new Output());
        }

        /// <summary>
        /// Rewrites the copy in place and returns its path.
        /// </summary>
        static string Instrument(ReassemblerFeature features, string name)
        {
            string path = CopyProgram(name);
            Reassembler.Reassembler reassembler = NewReassembler(path);
            reassembler.ApplyFeatures(features);
            reassembler.RemoveTempFiles();
            return path;
        }

        /// <summary>
        /// MONO_PATH names the installation folder, which holds the runtime. The program gets a
        /// registry of its own without the installation path, so the runtime does not start the
        /// Reporter, which would turn the report folders into text and delete them.
        /// </summary>
        static string Execute(string dir, string fileName, string arguments, out int exitCode, bool instrumented = false)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (instrumented)
            {
                startInfo.EnvironmentVariables["MONO_PATH"] = Utils.InstallationPath;
                startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
                startInfo.EnvironmentVariables["HOME"] = Path.Combine(dir, "registry");
                startInfo.EnvironmentVariables.Remove("DISPLAY");
            }
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read while the process runs, so neither pipe fills up and
                // stalls it.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Waits at most 60 seconds; a hung process is killed and reported with its command
                // line.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(fileName + " " + arguments + " hung");
                }
                process.WaitForExit();
                exitCode = process.ExitCode;
                // Standard output comes first, so StartsWith checks the program's own first line.
                return output.Result + error.Result;
            }
        }

        [Theory]
        [InlineData(ReassemblerFeature.DisposeMonitoring, new[] { Constants.DISPOSE_MONITORING_REPORT_DIR_NAME })]
        [InlineData(ReassemblerFeature.DeadlockPrediction, new[] { Constants.DEADLOCK_PREDICTION_REPORT_DIR_NAME })]
        [InlineData(ReassemblerFeature.ThreadsMap, new[] { Constants.THREADS_MAP_REPORT_DIR_NAME })]
        [InlineData(All, new[] { Constants.DEADLOCK_PREDICTION_REPORT_DIR_NAME, Constants.DISPOSE_MONITORING_REPORT_DIR_NAME, Constants.THREADS_MAP_REPORT_DIR_NAME })]
        public void InstrumentedProgramRunsAndLeavesItsReports(ReassemblerFeature features, string[] reportDirs)
        {
            // The feature value names the folder, e.g. "reports-" followed by its number, so each
            // case runs in its own copy.
            string path = Instrument(features, "reports-" + (int)features);

            int exitCode;
            string output = Execute(Path.GetDirectoryName(path), "mono", "Program.exe", out exitCode, true);

            Assert.True(exitCode == 0, output);
            // The program prints done only after both threads finished and finalizers ran.
            Assert.StartsWith("done", output);
            foreach (string reportDir in reportDirs)
            {
                // Each expected feature must have left at least one report file matching the
                // pattern.
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(path), "Afterburner", reportDir), "0[Program.exe].*"));
            }
            // No feature may leave a folder beyond the expected ones.
            Assert.Equal(reportDirs.Length, Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(path), "Afterburner")).Length);
        }

        [Theory]
        [InlineData(ReassemblerFeature.DeadlockDetection)]
        [InlineData(All)]
        public void DeadlockDetection_InstrumentedProgramEndsWithDeadlockExceptionInsteadOfHanging(ReassemblerFeature features)
        {
            string path = Instrument(features, "deadlock-" + (int)features);

            int exitCode;
            // With an argument the program pauses 500 ms inside its first lock, so both threads
            // hold one lock and wait for the other's.
            string output = Execute(Path.GetDirectoryName(path), "mono", "Program.exe deadlock", out exitCode, true);

            // The exception must end the process with a failure code before it prints done.
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockException: Thread ", output);
            Assert.Contains(" entered a cycle by waiting", output);
            Assert.DoesNotContain("done", output);
        }

        [Fact]
        public void RewritingTheSameAssemblyTwice_ThrowsAfterburnerAlreadyApplied()
        {
            string path = Instrument(ReassemblerFeature.DisposeMonitoring, "twice");
            byte[] instrumented = File.ReadAllBytes(path);

            // The second attempt throws, and the file's bytes stay exactly as the first rewrite
            // left them.
            Assert.Throws<AfterburnerAlreadyAppliedException>(() => NewReassembler(path).ApplyFeatures(ReassemblerFeature.ThreadsMap));
            Assert.Equal(instrumented, File.ReadAllBytes(path));
        }

        [Fact]
        public void RemoveTempFiles_RemovesTheIL()
        {
            string path = CopyProgram("temp");
            Reassembler.Reassembler reassembler = NewReassembler(path);
            reassembler.ApplyFeatures(ReassemblerFeature.DeadlockPrediction);
            // ApplyFeatures leaves the disassembled IL next to the assembly until RemoveTempFiles
            // is called.
            Assert.True(File.Exists(Path.ChangeExtension(path, "il")));

            reassembler.RemoveTempFiles();

            Assert.False(File.Exists(Path.ChangeExtension(path, "il")));
            // Only the IL goes; the rewritten assembly stays.
            Assert.True(File.Exists(path));
        }

        /// <summary>
        /// The report names the argument and the string literal the calls take, and the rewritten
        /// program passes Mono's IL verification (a branch into a rewritten call fails it).
        /// </summary>
        [Fact]
        public void ThreadsMap_ReportNamesCallTargetsAndBranchesSkipRewrittenCalls()
        {
            // A copy is made only for its folder; the source and executable there are replaced by
            // the second program.
            string dir = Path.GetDirectoryName(CopyProgram("context"));
            File.WriteAllText(Path.Combine(dir, "Program.cs"), ContextProgramSource);
            int exitCode;
            string output = Execute(dir, "mcs", "-sdk:4.8 -out:Program.exe Program.cs", out exitCode);
            Assert.True(exitCode == 0, output);
            Reassembler.Reassembler reassembler = NewReassembler(Path.Combine(dir, "Program.exe"));
            reassembler.ApplyFeatures(ReassemblerFeature.ThreadsMap);
            reassembler.RemoveTempFiles();

            // --verify-all makes mono verify all IL, so a branch into the middle of a rewritten
            // call fails the run.
            output = Execute(dir, "mono", "--verify-all Program.exe", out exitCode, true);

            Assert.True(exitCode == 0, output);
            // skipped was never started, so its state prints as Unstarted after the two names.
            Assert.StartsWith("started\nskipped\nUnstarted\n", output);
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "Afterburner", Constants.THREADS_MAP_REPORT_DIR_NAME))[0]);
            Assert.Contains("StartSecond(): argument thread", report);
            // The literal is recorded escaped, with its quote and backslash as written in the
            // source.
            Assert.Contains("Main(): \"a\\\"b\"", report);
        }

        /// <summary>The stand-ins hand the tools' failures on, which the facade reports.</summary>
        [Fact]
        public void ToolFailures_ReachTheCaller()
        {
            string dir = Path.GetDirectoryName(CopyProgram("failures"));
            string notAnAssembly = Path.Combine(dir, "NotAnAssembly.dll");
            string brokenIL = Path.Combine(dir, "Broken.il");
            File.WriteAllText(notAnAssembly, "text");
            // The IL uses an opcode that does not exist, so assembly must fail.
            File.WriteAllText(brokenIL, ".assembly Broken {}\r\n.class public C { .method public void M() { no_such_op } }\r\n");

            Exception disassemble = Assert.ThrowsAny<Exception>(() => FrameworkUtilFacade.DisassembleAssembly(notAnAssembly, Path.Combine(dir, "NotAnAssembly.il"), new Output()));
            Assert.StartsWith("Failed to disassemble " + notAnAssembly + " with error(s)", disassemble.Message);

            CodeException assemble = Assert.Throws<CodeException>(() => FrameworkUtilFacade.AssembleAssembly(brokenIL, null, Path.Combine(dir, "Broken.dll"), "dll",
                FrameworkUtilFacade.DOTNET48, true, false, -1, -1, FrameworkUtilFacade.PlatformTarget.AnyCPU, FrameworkUtilFacade.DebugInfo.none, null, null, new Output()));
            Assert.StartsWith("Failed to assemble " + brokenIL + " with error(s)", assemble.Message);
            // A failed assembly leaves no output file behind.
            Assert.False(File.Exists(Path.Combine(dir, "Broken.dll")));

            // More error text than a pipe holds: the tool is drained while it runs, so it ends.
            string manyErrorsIL = Path.Combine(dir, "ManyErrors.il");
            var duplicates = new System.Text.StringBuilder(".assembly ManyErrors {}\r\n.class public C {\r\n");
            for (int i = 0; i < 3000; i++)
                duplicates.Append(".method public void M" + i + "() { ret } .method public void M" + i + "() { ret }\r\n");
            File.WriteAllText(manyErrorsIL, duplicates + "}\r\n");
            assemble = Assert.Throws<CodeException>(() => FrameworkUtilFacade.AssembleAssembly(manyErrorsIL, null, Path.Combine(dir, "ManyErrors.dll"), "dll",
                FrameworkUtilFacade.DOTNET48, true, false, -1, -1, FrameworkUtilFacade.PlatformTarget.AnyCPU, FrameworkUtilFacade.DebugInfo.none, null, null, new Output()));
            Assert.StartsWith("Failed to assemble " + manyErrorsIL + " with error(s)", assemble.Message);
            Assert.Contains("(3002) : error : Duplicate method declaration", assemble.Message);
        }
    }
}
