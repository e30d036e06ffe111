// Part of the Visual Studio stand-in (stubs/VisualStudio; Visual Studio itself cannot run here).
// The example: Visual Studio with a solution of one project whose built output is the assembly
// given, and the Afterburner add-in (bin/Wellavan.Afterburner.AddIn). Start (a display is needed):
//   xvfb-run -a mono bin/Wellavan.Afterburner.VisualStudioStandIn.exe <built assembly> [<feature>...]
// Features (ReassemblerFeature names) are those ticked in the Features dialog; all four if none.
namespace Wellavan.Afterburner.Stubs.VisualStudio
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using Wellavan.Afterburner.Common;

    static class Program
    {
        private const string COMMAND_PREFIX = "Wellavan.Afterburner.Addin.Afterburner.";
        private static readonly string[] COMMANDS = { "AfterburnerFeatures", "ThreadsMapTool", "OnlineHelp", "AboutAfterburner" };

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Wellavan.Afterburner.VisualStudioStandIn.exe <built assembly> [<feature>...]");
                return 1;
            }
            string[] features = args.Length > 1
                ? args.Subarray(1)
                : new string[] { "DisposeMonitoring", "DeadlockDetection", "DeadlockPrediction", "ThreadsMap" };

            Host host = new Host(args[0]);
            host.Load(Path.Combine(Utils.InstallationPath, "Wellavan.Afterburner.AddIn"));
            Console.WriteLine("== Menus before the add-in: " + host.DescribeMenus());
            host.Connect();
            Console.WriteLine("== Add-in connected. Menus: " + host.DescribeMenus());

            foreach (string command in COMMANDS)
            {
                Console.WriteLine("== QueryStatus " + command + ": " + host.QueryStatus(COMMAND_PREFIX + command).ToString("F"));
            }

            Console.WriteLine("== Exec AfterburnerFeatures, ticking " + string.Join(", ", features));
            // Visual Studio would leave this dialog to a person. Here the delegate sets each
            // enabled check box, except the stacks one, to ticked exactly when its text with
            // spaces removed is among the features, and then clicks OK.
            host.Exec(COMMAND_PREFIX + "AfterburnerFeatures", null, delegate(Form form)
            {
                foreach (Control control in form.Controls)
                {
                    CheckBox checkBox = control as CheckBox;
                    if (checkBox != null && checkBox.Enabled && checkBox.Text != "Deadlock detection stacks")
                    {
                        checkBox.Checked = Array.IndexOf(features, checkBox.Text.Replace(" ", "")) >= 0;
                    }
                }
                Console.WriteLine("[Dialog] " + Host.Describe(form));
                Host.Click(form, "OK");
            });
            foreach (string name in host.Project.Globals.Values.Keys)
            {
                Console.WriteLine("== Kept with project " + host.Project.Name + ": " + name + " = " + host.Project.Globals.Values[name]
                    + (host.Project.Globals.Persisting.Contains(name) ? " (persists)" : ""));
            }

            Console.WriteLine("== Build");
            // No compiler runs here. Build only raises the begin, project-done and done events,
            // reporting the given result for the one project, so the assembly named on the command
            // line must already be built.
            host.Build(true);

            string reportDirPath = Path.Combine(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "Afterburner"),
                Constants.THREADS_MAP_REPORT_DIR_NAME);
            Console.WriteLine("== Exec ThreadsMapTool " + reportDirPath);
            host.Exec(COMMAND_PREFIX + "ThreadsMapTool", reportDirPath, delegate(Form form) { form.Close(); });

            Console.WriteLine("== Exec OnlineHelp");
            host.Exec(COMMAND_PREFIX + "OnlineHelp", null, delegate(Form form) { form.Close(); });

            Console.WriteLine("== Exec AboutAfterburner");
            host.Exec(COMMAND_PREFIX + "AboutAfterburner", null, delegate(Form form) { Host.Click(form, "OK"); });

            host.Disconnect();
            Console.WriteLine("== Add-in disconnected. Menus: " + host.DescribeMenus());
            Console.Write("== Commands left:");
            foreach (Command command in host.Dte.Commands)
            {
                Console.Write(" " + command.Name);
            }
            Console.WriteLine();
            return 0;
        }

        private static string[] Subarray(this string[] array, int start)
        {
            string[] result = new string[array.Length - start];
            Array.Copy(array, start, result, 0, result.Length);
            return result;
        }
    }
}
