// Part of the Visual Studio stand-in (stubs/VisualStudio; Visual Studio itself cannot run here).
// Host: plays Visual Studio's part for an add-in. It loads the add-in that an .AddIn file
// registers, connects it, asks for command states, runs commands (answering their dialogs through
// a given action, as a person would), raises a build of its one project and disconnects it.
namespace Wellavan.Afterburner.Stubs.VisualStudio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using EnvDTE;
    using Extensibility;
    using Microsoft.VisualStudio.Shell.Interop;

    public class Host
    {
        public readonly Dte Dte = new Dte();
        public readonly Project Project;
        public AddIn AddIn;
        private object addInObject;

        /// <summary>Opens a solution of one project whose output is the given assembly.</summary>
        public Host(string assemblyPath)
        {
            Project = new Project(Path.GetFullPath(assemblyPath));
            Dte.Solution.Projects.Add(Project);
            Dte.MonitorSelection.SetContext(UIContextGuids80.SolutionExists, true);
        }

        /// <summary>Creates the add-in that the .AddIn file names (its Assembly beside the file).</summary>
        public void Load(string addInFilePath)
        {
            XmlDocument addInFile = new XmlDocument();
            addInFile.Load(addInFilePath);
            XmlNamespaceManager ns = new XmlNamespaceManager(addInFile.NameTable);
            ns.AddNamespace("e", "http://schemas.microsoft.com/AutomationExtensibility");
            string assembly = addInFile.SelectSingleNode("/e:Extensibility/e:Addin/e:Assembly", ns).InnerText;
            string fullClassName = addInFile.SelectSingleNode("/e:Extensibility/e:Addin/e:FullClassName", ns).InnerText;

            AddIn = new AddIn(fullClassName);
            addInObject = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(addInFilePath), assembly))
                .CreateInstance(fullClassName);
        }

        public void Connect()
        {
            Array custom = new object[0];
            ((IDTExtensibility2)addInObject).OnConnection(Dte.Proxy, ext_ConnectMode.ext_cm_AfterStartup, AddIn.Proxy, ref custom);
        }

        public void Disconnect()
        {
            Array custom = new object[0];
            ((IDTExtensibility2)addInObject).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        public vsCommandStatus QueryStatus(string commandName)
        {
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            object commandText = null;
            ((IDTCommandTarget)addInObject).QueryStatus(commandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone,
                ref status, ref commandText);
            return status;
        }

        /// <summary>
        /// Runs a command; each window it opens is shown on the console and handed to onDialog.
        /// </summary>
        public bool Exec(string commandName, object varIn, Action<Form> onDialog)
        {
            List<Form> seen = new List<Form>();
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    if (form.Visible && !seen.Contains(form))
                    {
                        seen.Add(form);
                        Console.WriteLine("[Dialog] " + Describe(form));
                        onDialog(form);
                    }
                }
            };
            timer.Start();
            try
            {
                object varOut = null;
                bool handled = false;
                ((IDTCommandTarget)addInObject).Exec(commandName, vsCommandExecOption.vsCommandExecOptionDoDefault,
                    ref varIn, ref varOut, ref handled);
                return handled;
            }
            finally
            {
                timer.Dispose();
            }
        }

        /// <summary>Builds the solution: its one project builds with the given result.</summary>
        public void Build(bool success)
        {
            EventSource buildEvents = Dte.Events.BuildEvents;
            buildEvents.Raise("OnBuildBegin", vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
            buildEvents.Raise("OnBuildProjConfigDone", Project.UniqueName, "Debug", "Any CPU", "Debug|Any CPU", success);
            buildEvents.Raise("OnBuildDone", vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
        }

        /// <summary>The menu bar as text: each menu with its items, hidden and disabled ones marked.</summary>
        public string DescribeMenus()
        {
            StringBuilder text = new StringBuilder();
            foreach (CommandBarControl menu in Dte.CommandBars.MenuBar.Controls.Items)
            {
                text.Append(menu.Caption);
                if (menu.CommandBar.Controls.Items.Count > 0)
                {
                    text.Append(" [");
                    foreach (CommandBarControl item in menu.CommandBar.Controls.Items)
                    {
                        text.Append(" " + item.Caption + (item.Visible ? "" : " (hidden)") + (item.Enabled ? "" : " (disabled)") + ";");
                    }
                    text.Append(" ]");
                }
                text.Append(" | ");
            }
            return text.ToString();
        }

        /// <summary>A window as text: its title and the texts and states of its controls.</summary>
        public static string Describe(Control control)
        {
            StringBuilder text = new StringBuilder(control.Text);
            foreach (Control child in control.Controls)
            {
                CheckBox checkBox = child as CheckBox;
                ListBox listBox = child as ListBox;
                if (checkBox != null)
                {
                    text.Append(" | [" + (checkBox.Checked ? "x" : " ") + "] " + checkBox.Text);
                }
                else if (listBox != null)
                {
                    foreach (object item in listBox.Items)
                    {
                        text.Append(" | " + (item == listBox.SelectedItem ? "> " : "") + item);
                    }
                }
                else
                {
                    text.Append(" | " + Describe(child));
                }
            }
            return text.ToString();
        }

        /// <summary>Clicks the button of a window that has the given text.</summary>
        public static void Click(Form form, string buttonText)
        {
            foreach (Control control in form.Controls)
            {
                if (control is Button && control.Text == buttonText)
                {
                    ((Button)control).PerformClick();
                }
            }
        }
    }
}
