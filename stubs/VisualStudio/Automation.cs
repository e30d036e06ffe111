// Part of the Visual Studio stand-in (stubs/VisualStudio; Visual Studio itself cannot run here).
// The automation objects (DTE and what hangs off it) that the add-in and the integration call,
// with only the members they call: a command table, menus of command bars, one solution of
// projects, build and command events, the output window's panes, a browser call and tool windows.
namespace Wellavan.Afterburner.Stubs.VisualStudio
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting;
    using Microsoft.VisualStudio.Shell.Interop;

    public class Dte : StandIn
    {
        public readonly MonitorSelection MonitorSelection = new MonitorSelection();
        public readonly Events Events = new Events();
        public readonly Commands Commands;
        public readonly CommandBars CommandBars = new CommandBars();
        public readonly Solution Solution = new Solution();
        public readonly ItemOperations ItemOperations = new ItemOperations();
        public readonly Windows Windows = new Windows();
        public readonly OutputWindow OutputWindow = new OutputWindow("Build");

        public Dte()
        {
            Commands = new Commands(Events);
            Commands.Add(new Command("Build.Cancel", "Cancel", Guid.NewGuid(), 1));
            foreach (string menu in new string[] { "File", "Edit", "View", "Project", "Build", "Debug", "Tools", "Window", "Help" })
            {
                CommandBars.MenuBar.Controls.Add(Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlPopup, null, null, Type.Missing, false);
                CommandBars.MenuBar.Controls.Items[CommandBars.MenuBar.Controls.Items.Count - 1].Caption = menu;
            }
        }

        public object get_Events() { return Events; }
        public object get_Commands() { return Commands; }
        public object get_CommandBars() { return CommandBars; }
        public object get_Solution() { return Solution; }
        public object get_ItemOperations() { return ItemOperations; }
        public object get_Windows() { return Windows; }
        public object get_ToolWindows() { return this; }
        public object get_OutputWindow() { return OutputWindow; }
        /// <summary>
        /// Visual Studio gives the IDE's own locale; this stub always gives 1033.
        /// </summary>
        public int get_LocaleID() { return 1033; }

        /// <summary>Hands out the services by COM interface, as Visual Studio does.</summary>
        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            // Only IVsMonitorSelection is served here, while Visual Studio serves many other
            // services.
            if (guidService != typeof(IVsMonitorSelection).GUID || riid != typeof(IVsMonitorSelection).GUID)
            {
                return unchecked((int)0x80004002); // E_NOINTERFACE
            }
            ppvObject = Marshal.GetComInterfaceForObject(MonitorSelection, typeof(IVsMonitorSelection));
            return 0;
        }

        /// <summary>Runs a command of the table as the menu would: its BeforeExecute handlers first.</summary>
        public void ExecuteCommand(string name)
        {
            Command command = Commands.Find(name);
            bool cancelDefault = false;
            // Unlike Visual Studio, only the BeforeExecute handlers run here. The command's own
            // action and AfterExecute never follow, and a CancelDefault set by a handler is never
            // read back.
            Events.GetCommandEvents(command.Guid.ToString("B"), command.ID).Raise("BeforeExecute",
                command.Guid.ToString("B"), command.ID, null, null, cancelDefault);
        }
    }

    /// <summary>UI contexts and selection event sinks.</summary>
    public class MonitorSelection : IVsMonitorSelection
    {
        private readonly List<Guid> contexts = new List<Guid>();
        private readonly List<bool> active = new List<bool>();
        private readonly Dictionary<uint, IVsSelectionEvents> sinks = new Dictionary<uint, IVsSelectionEvents>();
        private uint lastSinkCookie = 0;

        public int GetCmdUIContextCookie(ref Guid rguidCmdUI, out uint pdwCmdUICookie)
        {
            if (!contexts.Contains(rguidCmdUI))
            {
                contexts.Add(rguidCmdUI);
                active.Add(false);
            }
            pdwCmdUICookie = (uint)contexts.IndexOf(rguidCmdUI) + 1;
            return 0;
        }

        public int IsCmdUIContextActive(uint dwCmdUICookie, out int pfActive)
        {
            pfActive = active[(int)dwCmdUICookie - 1] ? 1 : 0;
            return 0;
        }

        public int SetCmdUIContext(uint dwCmdUICookie, int fActive)
        {
            active[(int)dwCmdUICookie - 1] = fActive != 0;
            foreach (IVsSelectionEvents sink in new List<IVsSelectionEvents>(sinks.Values))
            {
                sink.OnCmdUIContextChanged(dwCmdUICookie, fActive);
            }
            return 0;
        }

        public void SetContext(string guid, bool isActive)
        {
            Guid contextGuid = new Guid(guid);
            uint cookie;
            GetCmdUIContextCookie(ref contextGuid, out cookie);
            SetCmdUIContext(cookie, isActive ? 1 : 0);
        }

        public int AdviseSelectionEvents(IVsSelectionEvents pSink, out uint pdwCookie)
        {
            pdwCookie = ++lastSinkCookie;
            sinks.Add(pdwCookie, pSink);
            return 0;
        }

        public int UnadviseSelectionEvents(uint dwCookie)
        {
            return sinks.Remove(dwCookie) ? 0 : unchecked((int)0x80070057); // E_INVALIDARG
        }

        public int SinkCount { get { return sinks.Count; } }

        public int GetCurrentSelection(out IntPtr ppHier, out uint pitemid, out IVsMultiItemSelect ppMIS, out IntPtr ppSC)
        {
            // Visual Studio returns the current selection; this stub throws.
            throw new NotImplementedException();
        }

        public int GetCurrentElementValue(uint elementid, out object pvarValue)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>Event sources: handlers are kept by event name and raised with the given arguments.</summary>
    public class EventSource : StandIn
    {
        private readonly Dictionary<string, List<Delegate>> handlers = new Dictionary<string, List<Delegate>>();

        public int Count(string eventName)
        {
            return handlers.ContainsKey(eventName) ? handlers[eventName].Count : 0;
        }

        public void Raise(string eventName, params object[] args)
        {
            if (handlers.ContainsKey(eventName))
            {
                foreach (Delegate handler in handlers[eventName].ToArray())
                {
                    handler.DynamicInvoke(args);
                }
            }
        }

        public void add_OnBuildBegin(Delegate d) { Add("OnBuildBegin", d); }
        public void remove_OnBuildBegin(Delegate d) { Remove("OnBuildBegin", d); }
        public void add_OnBuildDone(Delegate d) { Add("OnBuildDone", d); }
        public void remove_OnBuildDone(Delegate d) { Remove("OnBuildDone", d); }
        public void add_OnBuildProjConfigDone(Delegate d) { Add("OnBuildProjConfigDone", d); }
        public void remove_OnBuildProjConfigDone(Delegate d) { Remove("OnBuildProjConfigDone", d); }
        public void add_BeforeExecute(Delegate d) { Add("BeforeExecute", d); }
        public void remove_BeforeExecute(Delegate d) { Remove("BeforeExecute", d); }

        private void Add(string eventName, Delegate d)
        {
            if (!handlers.ContainsKey(eventName))
            {
                handlers[eventName] = new List<Delegate>();
            }
            handlers[eventName].Add(d);
        }

        private void Remove(string eventName, Delegate d)
        {
            handlers[eventName].Remove(d);
        }
    }

    public class Events : StandIn
    {
        public readonly EventSource BuildEvents = new EventSource();
        private readonly Dictionary<string, EventSource> commandEvents = new Dictionary<string, EventSource>();

        public object get_BuildEvents() { return BuildEvents; }
        public object get_CommandEvents(string guid, int id) { return GetCommandEvents(guid, id); }

        public EventSource GetCommandEvents(string guid, int id)
        {
            string key = new Guid(guid).ToString("B") + id;
            if (!commandEvents.ContainsKey(key))
            {
                commandEvents[key] = new EventSource();
            }
            return commandEvents[key];
        }
    }

    public class AddIn : StandIn
    {
        private readonly string progId;
        public AddIn(string progId) { this.progId = progId; }
        public string get_ProgID() { return progId; }
    }

    /// <summary>The command table.</summary>
    public class Commands : StandIn, IEnumerable
    {
        private readonly List<Command> commands = new List<Command>();
        private readonly Events events;

        public Commands(Events events) { this.events = events; }

        public void Add(Command command) { command.Table = this; commands.Add(command); }
        public void Remove(Command command) { commands.Remove(command); }

        public Command Find(string name)
        {
            return commands.Find(delegate(Command c) { return c.Name == name; });
        }

        public object Item(object index, int id)
        {
            // Only a command's full name is looked up here, while Visual Studio also takes a
            // numeric index.
            Command command = Find((string)index);
            if (command == null)
            {
                throw new ArgumentException("No command " + index);
            }
            return command;
        }

        /// <summary>A named command is named after the add-in's ProgID.</summary>
        public object AddNamedCommand2(object addIn, string name, string buttonText, string tooltip, bool msoButton,
            object bitmap, ref object[] contextUIGuids, int vsCommandStatusValue, int commandStyleFlags, object controlType)
        {
            // Bitmap, tooltip, context GUIDs, status and style are ignored, and every command gets
            // ID 1. A name that already exists is added a second time, where Visual Studio throws.
            Command command = new Command(((AddIn)Of(addIn)).get_ProgID() + "." + name, buttonText, Guid.NewGuid(), 1);
            Add(command);
            return command;
        }

        public IEnumerator GetEnumerator() { return commands.GetEnumerator(); }
    }

    public class Command : StandIn
    {
        public readonly string Name;
        public readonly string Text;
        public readonly Guid Guid;
        public readonly int ID;
        public Commands Table;

        public Command(string name, string text, Guid guid, int id)
        {
            Name = name;
            Text = text;
            Guid = guid;
            ID = id;
        }

        public string get_Guid() { return Guid.ToString("B"); }
        public int get_ID() { return ID; }
        public readonly List<CommandBarControl> Controls = new List<CommandBarControl>();

        /// <summary>A command goes with the controls that it was put on.</summary>
        public void Delete()
        {
            Table.Remove(this);
            foreach (CommandBarControl control in Controls)
            {
                control.Delete(null);
            }
        }

        public object AddControl(object owner, int position)
        {
            CommandBarControls controls = ((CommandBar)Of(owner)).Controls;
            CommandBarControl button = controls.Insert(new CommandBarControl(false), position);
            button.Caption = Text;
            Controls.Add(button);
            return button;
        }
    }

    public class CommandBars : StandIn
    {
        public readonly CommandBar MenuBar = new CommandBar("MenuBar");
        public object get_Item(object index)
        {
            // Only the menu bar exists here, while Visual Studio has many named command bars.
            if ((string)index != MenuBar.Name)
            {
                throw new ArgumentException("No command bar " + index);
            }
            return MenuBar;
        }
    }

    public class CommandBar : StandIn
    {
        public readonly string Name;
        public readonly CommandBarControls Controls = new CommandBarControls();
        public CommandBar(string name) { Name = name; }
        public object get_Controls() { return Controls; }
    }

    /// <summary>The controls of a command bar; indexes are 1-based, as in Visual Studio.</summary>
    public class CommandBarControls : StandIn
    {
        public readonly List<CommandBarControl> Items = new List<CommandBarControl>();

        public int get_Count() { return Items.Count; }

        public object get_Item(object index)
        {
            if (index is int)
            {
                return Items[(int)index - 1];
            }
            CommandBarControl control = Items.Find(delegate(CommandBarControl c) { return c.Caption == (string)index; });
            if (control == null)
            {
                throw new ArgumentException("No control " + index);
            }
            return control;
        }

        public object Add(object type, object id, object parameter, object before, object temporary)
        {
            bool popup = (Microsoft.VisualStudio.CommandBars.MsoControlType)type == Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlPopup;
            // The id, parameter and temporary arguments are ignored, so no built-in control is
            // ever copied onto the bar.
            return Insert(new CommandBarControl(popup), before is int ? (int)before : Items.Count + 1);
        }

        public CommandBarControl Insert(CommandBarControl control, int position)
        {
            control.Parent = this;
            Items.Insert(Math.Min(position, Items.Count + 1) - 1, control);
            return control;
        }
    }

    /// <summary>A button or a popup (a menu) with its own command bar.</summary>
    public class CommandBarControl : StandIn
    {
        public readonly CommandBar CommandBar;
        public CommandBarControls Parent;
        public string Caption;
        public bool Visible = true;
        public bool Enabled = true;

        public CommandBarControl(bool popup)
        {
            CommandBar = popup ? new CommandBar(null) : null;
        }

        public object get_CommandBar() { return CommandBar; }
        public string get_Caption() { return Caption; }
        public void set_Caption(string caption) { Caption = caption; }
        public int get_Index() { return Parent.Items.IndexOf(this) + 1; }
        public bool get_Visible() { return Visible; }
        public void set_Visible(bool visible) { Visible = visible; }
        public bool get_Enabled() { return Enabled; }
        public void set_Enabled(bool enabled) { Enabled = enabled; }
        public void Delete(object temporary) { Parent.Items.Remove(this); }
    }

    /// <summary>Named values: properties of projects and configurations, and project globals.</summary>
    public class Properties : StandIn
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly List<string> Persisting = new List<string>();

        public object Item(object index)
        {
            if (!Values.ContainsKey((string)index))
            {
                throw new ArgumentException("No property " + index);
            }
            return new Property(Values[(string)index]);
        }

        public object get_VariableValue(string name) { return Values[name]; }
        public void set_VariableValue(string name, object value) { Values[name] = value; }
        public bool get_VariableExists(string name) { return Values.ContainsKey(name); }
        /// <summary>
        /// Passing false never removes a name here, so a variable once persisting stays persisting,
        /// unlike Visual Studio.
        /// </summary>
        public void set_VariablePersists(string name, bool persists) { if (persists && !Persisting.Contains(name)) Persisting.Add(name); }
    }

    public class Property : StandIn
    {
        private readonly object value;
        public Property(object value) { this.value = value; }
        public object get_Value() { return value; }
    }

    public class Solution : StandIn, IEnumerable
    {
        public readonly List<Project> Projects = new List<Project>();

        public object get_Projects() { return this; }
        public IEnumerator GetEnumerator()
        {
            List<object> proxies = new List<object>();
            foreach (Project project in Projects)
            {
                proxies.Add(project.Proxy);
            }
            return proxies.GetEnumerator();
        }

        public object Item(object index)
        {
            Project project = Projects.Find(delegate(Project p) { return p.UniqueName == (string)index; });
            if (project == null)
            {
                throw new ArgumentException("No project " + index);
            }
            return project;
        }
    }

    /// <summary>
    /// A C# project whose output is a given, already built assembly; its settings are those of a
    /// new project (AnyCPU, no debug info, not optimized), the target framework is the assembly's.
    /// </summary>
    public class Project : StandIn
    {
        public readonly string Name;
        public readonly string UniqueName;
        public readonly string FullName;
        public readonly Properties Properties = new Properties();
        public readonly Configuration Configuration = new Configuration();
        public readonly Properties Globals = new Properties();

        public Project(string assemblyPath)
        {
            Name = Path.GetFileNameWithoutExtension(assemblyPath);
            UniqueName = Name + "\\" + Name + ".csproj";
            FullName = Path.Combine(Path.GetDirectoryName(assemblyPath), Name + ".csproj");
            Properties.Values["FullPath"] = Path.GetDirectoryName(assemblyPath) + Path.DirectorySeparatorChar;
            Properties.Values["OutputFileName"] = Path.GetFileName(assemblyPath);
            Properties.Values["TargetFramework"] = GetTargetFramework(assemblyPath);
            Properties.Values["SignAssembly"] = false;
            Configuration.Properties.Values["OutputPath"] = string.Empty;
            Configuration.Properties.Values["Optimize"] = false;
            Configuration.Properties.Values["DebugInfo"] = "none";
            Configuration.Properties.Values["PlatformTarget"] = "AnyCPU";
        }

        public string get_Name() { return Name; }
        public string get_UniqueName() { return UniqueName; }
        public string get_FullName() { return FullName; }
        public string get_Kind() { return "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"; }
        public object get_Properties() { return Properties; }
        public object get_Globals() { return Globals; }
        public object get_ConfigurationManager() { return Configuration; }

        /// <summary>Major version in the upper 16 bits, minor in the lower, e.g. 4.8 is 0x40008.</summary>
        private static uint GetTargetFramework(string assemblyPath)
        {
            foreach (System.Reflection.CustomAttributeData attribute in
                System.Reflection.Assembly.ReflectionOnlyLoadFrom(assemblyPath).GetCustomAttributesData())
            {
                if (attribute.AttributeType.Name == "TargetFrameworkAttribute")
                {
                    string version = ((string)attribute.ConstructorArguments[0].Value).Split('v')[1];
                    return (uint)(int.Parse(version.Split('.')[0]) << 16 | int.Parse(version.Split('.')[1]));
                }
            }
            return 0x40000;
        }
    }

    /// <summary>The one configuration of a project, and its configuration manager.</summary>
    public class Configuration : StandIn
    {
        public readonly Properties Properties = new Properties();
        /// <summary>
        /// The configuration and platform names are ignored, and every call gets the same single
        /// configuration.
        /// </summary>
        public object Item(object configurationName, string platform) { return this; }
        public object get_Properties() { return Properties; }
    }

    public class ItemOperations : StandIn
    {
        public readonly List<string> Navigated = new List<string>();

        /// <summary>Visual Studio's browser; here the URL is only shown.</summary>
        public object Navigate(string url, object options)
        {
            Navigated.Add(url);
            Console.WriteLine("[Browser] " + url);
            // Visual Studio returns the browser's window; this stub returns null.
            return null;
        }
    }

    /// <summary>Tool windows: the control named is created from its assembly, as Visual Studio does.</summary>
    public class Windows : StandIn
    {
        public readonly List<string> Requested = new List<string>();

        public object CreateToolWindow2(object addIn, string assemblyPath, string className, string caption, string guidPosition, ref object control)
        {
            Requested.Add(assemblyPath + " " + className);
            Console.WriteLine("[Tool window] " + caption + ": " + className + " from " + assemblyPath);
            control = Activator.CreateInstanceFrom(assemblyPath, className).Unwrap();
            return new Window(caption);
        }
    }

    public class Window : StandIn
    {
        public readonly string Caption;
        public Window(string caption) { Caption = caption; }
        /// <summary>
        /// These setters do nothing here, while Visual Studio resizes and shows the window.
        /// </summary>
        public void set_Width(int width) { }
        public void set_Height(int height) { }
        public void set_Visible(bool visible) { }
        public void Activate() { Console.WriteLine("[Tool window] " + Caption + " shown"); }
    }

    /// <summary>The output window with its panes (the Build pane to begin with).</summary>
    public class OutputWindow : StandIn
    {
        public readonly List<OutputWindowPane> Panes = new List<OutputWindowPane>();
        public OutputWindow(string paneName) { Panes.Add(new OutputWindowPane(paneName)); }
        public object get_OutputWindowPanes() { return this; }

        public object Item(object index)
        {
            OutputWindowPane pane = Panes.Find(delegate(OutputWindowPane p) { return p.Name == (string)index; });
            if (pane == null)
            {
                throw new ArgumentException("No output pane " + index);
            }
            return pane;
        }
    }

    public class OutputWindowPane : StandIn
    {
        public readonly string Name;
        public readonly System.Text.StringBuilder Text = new System.Text.StringBuilder();
        public OutputWindowPane(string name) { Name = name; }
        public void Activate() { }

        public void OutputString(string text)
        {
            Text.Append(text);
            Console.Write("[" + Name + " pane] " + text);
        }
    }
}
