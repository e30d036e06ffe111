/*
 * Loads the add-in into a host object model, connects it against a freshly compiled one-project
 * program, and drives its commands, menus, build events and dialogs. Each test gets its own folder
 * through Connect, answers any dialog through the callback passed to Exec, and ends with
 * Disconnect. ChooseFeatures sets the features that a later build applies; the build tests then
 * check the Build pane text and the report folders left by running the rewritten program under
 * mono. A private Xvfb is started once per process when no display is set, since the dialogs are
 * Windows Forms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Stubs.VisualStudio;
using Xunit;

namespace Wellavan.Afterburner.Tests
{
    /// <summary>
    /// The add-in (bin/Wellavan.Afterburner.AddIn) and Integration, run by the Visual Studio
    /// stand-in for a solution of one project whose output is a small program compiled here.
    /// The dialogs need a display: without one, an Xvfb of its own is started.
    /// </summary>
    [Collection("CancelState")]
    public class IntegrationTests
    {
        /// <summary>
        /// Every command name the add-in registers starts with this prefix, followed by the
        /// command's own name.
        /// </summary>
        const string Prefix = "Wellavan.Afterburner.Addin.Afterburner.";
        /// <summary>
        /// Two threads each take a then b ten times, which is enough lock activity for the deadlock
        /// and threads-map features to report on.
        /// </summary>
        const string ProgramSource = @"
using System;
using System.Threading;
[assembly: System.Runtime.Versioning.TargetFramework("".NETFramework,Version=v4.8"")]
class Program
{
    static readonly object a = new object(), b = new object();
    static void Work() { for (int i = 0; i < 10; ++i) { lock (a) { lock (b) { } } } }
    static void Main()
    {
        Thread t = new Thread(Work);
        t.Start(); Work(); t.Join();
    }
}";

        /// <summary>
        /// Runs once before any test in the class, so all tests share one display.
        /// </summary>
        static IntegrationTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Picks a display number from the process id, in 100 to 899; process 1234 gets
                // 1234 % 800 = 434, so display :534.
                int number = 100 + Process.GetCurrentProcess().Id % 800;
                // -nolisten tcp keeps it to the local socket; -terminate makes it exit when its
                // last client leaves.
                Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + number + " -nolisten tcp -terminate") { UseShellExecute = false });
                // Kills the server when the test process exits.
                AppDomain.CurrentDomain.ProcessExit += delegate { xvfb.Kill(); };
                // Waits for the server's socket to appear, up to 100 tries of 100 ms, about ten
                // seconds; after that the variable is set anyway.
                for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + number); ++i)
                {
                    Thread.Sleep(100);
                }
                Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
                // This process stays a client of it, so -terminate ends it with the tests, not with a Reporter they start.
                _ = Screen.PrimaryScreen;
            }
        }

        static Host Connect(out string assemblyPath)
        {
            // A GUID folder keeps each test's program, output and reports apart from every other
            // test and run.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntegrationTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Program.cs"), ProgramSource);
            assemblyPath = Path.Combine(dir, "Program.exe");
            // Compiles with mcs in that folder; Run fails the test unless it exits with 0.
            Run("mcs", "-out:Program.exe Program.cs", dir, null);

            // The host is created around the assembly path, then the add-in is loaded from the
            // installation folder and connected; Connect must come after Load.
            Host host = new Host(assemblyPath);
            host.Load(Path.Combine(Utils.InstallationPath, "Wellavan.Afterburner.AddIn"));
            host.Connect();
            return host;
        }

        /// <summary>
        /// Runs a tool to completion and fails the test on a non-zero exit code; with a monoPath
        /// the child gets that MONO_PATH and no DISPLAY.
        /// </summary>
        static void Run(string fileName, string arguments, string dir, string monoPath)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = dir, UseShellExecute = false };
            if (monoPath != null)
            {
                startInfo.EnvironmentVariables["MONO_PATH"] = monoPath;
                startInfo.EnvironmentVariables.Remove("DISPLAY");
            }
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>Answers the Features dialog: ticks the given features only, then OK.</summary>
        static string ChooseFeatures(Host host, params string[] features)
        {
            string shown = null;
            host.Exec(Prefix + "AfterburnerFeatures", null, delegate(Form form)
            {
                shown = Host.Describe(form);
                foreach (Control control in form.Controls)
                {
                    // The stacks box is left as it is; every other box is ticked exactly when its
                    // text is among the given features.
                    if (control is CheckBox && control.Text != "Deadlock detection stacks")
                    {
                        ((CheckBox)control).Checked = Array.IndexOf(features, control.Text) >= 0;
                    }
                }
                // OK stores the choice; Exec returns once the dialog has been answered.
                Host.Click(form, "OK");
            });
            return shown;
        }

        [Fact]
        public void MenusAndCommandsAreAttachedAndRemoved()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            // The menus come back as text, with items in brackets after their menu and top-level
            // menus separated by bars.
            string menus = host.DescribeMenus();
            Assert.Contains("Project [ Afterburner Features...; ]", menus);
            Assert.Contains("Afterburner [ Afterburner Features...; Threads Map; Online Help; About Afterburner...; ] | Window", menus);
            // AboutAfterburner is both supported and enabled right after Connect.
            Assert.Equal(EnvDTE.vsCommandStatus.vsCommandStatusSupported | EnvDTE.vsCommandStatus.vsCommandStatusEnabled,
                host.QueryStatus(Prefix + "AboutAfterburner"));

            host.Disconnect();
            // After Disconnect only the top-level menus remain, none of the add-in's items.
            Assert.Equal("File | Edit | View | Project | Build | Debug | Tools | Window | Help | ", host.DescribeMenus());
            Assert.Null(host.Dte.Commands.Find(Prefix + "AfterburnerFeatures"));
            // Both counts are summed, so neither a build-done handler nor a selection sink may be
            // left behind.
            Assert.Equal(0, host.Dte.Events.BuildEvents.Count("OnBuildProjConfigDone") + host.Dte.MonitorSelection.SinkCount);
        }

        /// <summary>Hidden without a solution, disabled while building, enabled otherwise.</summary>
        [Fact]
        public void FeaturesCommandFollowsSolutionAndBuild()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            // While a build runs the command is supported but not enabled, so the menu shows it
            // disabled.
            host.Dte.Events.BuildEvents.Raise("OnBuildBegin", EnvDTE.vsBuildScope.vsBuildScopeSolution, EnvDTE.vsBuildAction.vsBuildActionBuild);
            Assert.Equal(EnvDTE.vsCommandStatus.vsCommandStatusSupported, host.QueryStatus(Prefix + "AfterburnerFeatures"));
            Assert.Contains("Afterburner Features... (disabled)", host.DescribeMenus());

            host.Dte.Events.BuildEvents.Raise("OnBuildDone", EnvDTE.vsBuildScope.vsBuildScopeSolution, EnvDTE.vsBuildAction.vsBuildActionBuild);
            // Once the build is done, clearing the solution context makes the command invisible as
            // well; the menu then shows it both hidden and disabled.
            host.Dte.MonitorSelection.SetContext(Microsoft.VisualStudio.Shell.Interop.UIContextGuids80.SolutionExists, false);
            Assert.Equal(EnvDTE.vsCommandStatus.vsCommandStatusSupported | EnvDTE.vsCommandStatus.vsCommandStatusInvisible,
                host.QueryStatus(Prefix + "AfterburnerFeatures"));
            Assert.Contains("Afterburner Features... (hidden) (disabled)", host.DescribeMenus());
            host.Disconnect();
        }

        [Fact]
        public void FeaturesDialogChoiceIsKeptWithTheProject()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            ChooseFeatures(host, "Deadlock Detection", "Threads Map");
            // The choice is stored as a project global and marked to be persisted with the
            // project.
            Assert.Equal("10", host.Project.Globals.Values["AfterburnerFeatures"]);
            Assert.Contains("AfterburnerFeatures", host.Project.Globals.Persisting);

            // The second call only reads what the dialog shows, proving the first choice was
            // loaded back.
            string shown = ChooseFeatures(host, "Deadlock Detection", "Threads Map");
            Assert.Contains("[ ] Dispose Monitoring | [x] Deadlock Detection | [ ] Deadlock Prediction | [x] Threads Map", shown);
            host.Disconnect();
        }

        /// <summary>
        /// The build rewrites the output (messages in the Build pane), the program then runs with
        /// the runtime and leaves its reports; a second build leaves the rewritten output as it is.
        /// </summary>
        [Fact]
        public void BuildRewritesTheOutputWhichRunsAndReports()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            ChooseFeatures(host, "Deadlock Prediction", "Threads Map");
            // Build pane lines end in \r\n; the first names the features and the assembly, the
            // second marks it done.
            host.Build(true);
            string pane = host.Dte.OutputWindow.Panes[0].Text.ToString();
            Assert.Contains("Afterburner: applying DeadlockPrediction, ThreadsMap to " + assemblyPath + "\r\n", pane);
            Assert.Contains("Afterburner: " + assemblyPath + " done\r\n", pane);

            string dir = Path.GetDirectoryName(assemblyPath);
            // MONO_PATH points at the installation folder so the rewritten program finds the
            // runtime.
            Run("mono", "Program.exe", dir, Utils.InstallationPath);
            string[] reports = Directory.GetFileSystemEntries(Path.Combine(dir, "Afterburner"));
            // Report folder names start with the feature's report folder name, so a prefix match
            // is enough.
            Assert.Contains(reports, r => Path.GetFileName(r).StartsWith(Constants.THREADS_MAP_REPORT_DIR_NAME));
            Assert.Contains(reports, r => Path.GetFileName(r).StartsWith(Constants.DEADLOCK_PREDICTION_REPORT_DIR_NAME));

            // Rebuilding an already rewritten output must not rewrite it again, and the pane ends
            // with the line saying so.
            host.Build(true);
            Assert.EndsWith(assemblyPath + " has Afterburner applied already, left as it is\r\n", host.Dte.OutputWindow.Panes[0].Text.ToString());
            host.Disconnect();
        }

        /// <summary>
        /// Passes the console on; the stand-in echoes its Build pane there, and Build.Cancel is sent as the
        /// Integration writes its "applying" line, right before the rewrite starts.
        /// </summary>
        class CancelOnApplying : TextWriter
        {
            /// <summary>
            /// The writer that output is passed on to, normally the original console.
            /// </summary>
            readonly TextWriter _console;
            readonly Host _host;
            public CancelOnApplying(TextWriter console, Host host) { _console = console; _host = host; }
            public override System.Text.Encoding Encoding { get { return _console.Encoding; } }
            /// <summary>
            /// Single characters are passed on unchanged; only whole strings are checked for the
            /// trigger line.
            /// </summary>
            public override void Write(char value) { _console.Write(value); }

            public override void Write(string value)
            {
                _console.Write(value);
                // Matches the echoed Build pane line, so the cancel is sent as soon as that line
                // is written.
                if (value.StartsWith("[Build pane] Afterburner: applying"))
                {
                    _host.Dte.ExecuteCommand("Build.Cancel");
                }
            }
        }

        /// <summary>Build.Cancel, sent as the rewrite starts, stops the rewrite.</summary>
        [Fact]
        public void BuildCancelStopsTheRewrite()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            ChooseFeatures(host, "Deadlock Detection");
            TextWriter console = Console.Out;
            // Console output now goes through the wrapper for the length of the build.
            Console.SetOut(new CancelOnApplying(console, host));
            try
            {
                host.Build(true);
            }
            finally
            {
                // Restoring in finally keeps the real console for later tests even if Build
                // throws.
                Console.SetOut(console);
            }
            // The pane must end with the canceled line, so no done line follows it.
            Assert.EndsWith("Afterburner: " + assemblyPath + " canceled\r\n", host.Dte.OutputWindow.Panes[0].Text.ToString());
            host.Disconnect();
        }

        [Fact]
        public void OnlineHelpOpensTheHelpPageInTheBrowser()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            // Exec returns true for a handled command; any form shown is simply closed.
            Assert.True(host.Exec(Prefix + "OnlineHelp", null, delegate(Form form) { form.Close(); }));
            // Exactly one navigation, to the help address, is expected.
            Assert.Equal(new[] { Constants.ONLINE_HELP_URL }, host.Dte.ItemOperations.Navigated);
            host.Disconnect();
        }

        [Fact]
        public void AboutShowsTheBox()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            string shown = null;
            // The box is described and then closed with its OK button.
            host.Exec(Prefix + "AboutAfterburner", null, delegate(Form form) { shown = Host.Describe(form); Host.Click(form, "OK"); });
            // The description starts with the window title, then the product name.
            Assert.StartsWith("About Wellavan Afterburner | Wellavan Afterburner | ", shown);
            Assert.Contains("Version " + CompileTimeLogger.InformationalVersion + " | Release " + CompileTimeLogger.ReleaseVersion, shown);
            Assert.Contains(Constants.DOWNLOAD_URL, shown);
            host.Disconnect();
        }

        /// <summary>
        /// The viewer's tool window is asked for; it needs WPF, which Mono lacks, so the failure
        /// with the folder reaches the Build pane, or a message box when there is no pane.
        /// </summary>
        [Fact]
        public void ThreadsMapAsksForTheViewerWithTheFolder()
        {
            string assemblyPath;
            Host host = Connect(out assemblyPath);
            string folder = Path.Combine(Path.GetDirectoryName(assemblyPath), "Afterburner", "Threads_Map");
            // The folder is passed to the command as its argument.
            host.Exec(Prefix + "ThreadsMapTool", folder, delegate(Form form) { form.Close(); });
            // Exactly one tool window is requested, named by the viewer assembly's path and its
            // host type.
            Assert.Equal(new[] { Path.Combine(Utils.InstallationPath, "Wellavan.Afterburner.ThreadsMap.dll") + " Wellavan.Afterburner.ThreadsMap.ThreadsMapHost" },
                host.Dte.Windows.Requested);
            // With a Build pane present, the failure goes there and starts with the folder.
            Assert.StartsWith("Failed to show Threads Map " + folder + ": ", host.Dte.OutputWindow.Panes[0].Text.ToString());

            host.Disconnect();

            // A second connection whose panes are cleared checks the other path.
            host = Connect(out assemblyPath);
            host.Dte.OutputWindow.Panes.Clear();
            string shown = null;
            // With no pane, the failure is shown in a box instead.
            host.Exec(Prefix + "ThreadsMapTool", folder, delegate(Form form) { shown = Host.Describe(form); form.Close(); });
            Assert.StartsWith("Wellavan Afterburner Add-In", shown);
            host.Disconnect();
        }
    }
}
