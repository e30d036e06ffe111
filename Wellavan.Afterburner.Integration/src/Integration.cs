using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Reassembler;
using Constants = Wellavan.Afterburner.Common.Constants;

namespace Wellavan.Afterburner.Integration
{
    /// <summary>
    /// The glue between a Visual Studio host (the add-in or the package) and the rest of
    /// Afterburner: command states, the commands themselves, and the rewrite of each built project
    /// output that has features selected.
    /// </summary>
    public class Integration : IVsSelectionEvents, IDisposable
    {
        #region Constants
        /// <summary>
        /// Name under which the selected features are kept with each project (project globals).
        /// </summary>
        private const string FEATURES_GLOBAL_NAME = "AfterburnerFeatures";
        private const string BUILD_CANCEL_COMMAND_NAME = "Build.Cancel";
        #endregion

        #region Private_Data_Members
        private readonly DTE2 applicationObject;
        private readonly IVsMonitorSelection monitorSelection;
        private readonly IUserOutput userOutput;

        // The event objects are kept, or the host drops the subscriptions with them.
        private readonly BuildEvents buildEvents;
        private readonly CommandEvents buildCancelEvents;

        private readonly uint selectionEventsCookie;
        private readonly uint solutionExistsCookie;

        private bool building = false;
        private bool? afterburnerFeaturesCommandEnabled = null;
        #endregion

        #region Ctor_Dtor
        public Integration(DTE2 applicationObject, IVsMonitorSelection monitorSelection, IUserOutput userOutput)
        {
            this.applicationObject = applicationObject;
            this.monitorSelection = monitorSelection;
            this.userOutput = userOutput;

            // The Reporter's /VS option looks for this Visual Studio by its process id.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + Constants.AFTERBURNER_REGISTRY_KEY,
                Constants.AFTERBURNER_VS_PROCESS_ID_REGISTRY_NAME,
                System.Diagnostics.Process.GetCurrentProcess().Id,
                RegistryValueKind.DWord);

            Guid solutionExists = new Guid(UIContextGuids80.SolutionExists);
            monitorSelection.GetCmdUIContextCookie(ref solutionExists, out solutionExistsCookie);
            monitorSelection.AdviseSelectionEvents(this, out selectionEventsCookie);

            buildEvents = applicationObject.Events.BuildEvents;
            buildEvents.OnBuildBegin += OnBuildBegin;
            buildEvents.OnBuildDone += OnBuildDone;
            buildEvents.OnBuildProjConfigDone += OnBuildProjConfigDone;

            Command buildCancelCommand = applicationObject.Commands.Item(BUILD_CANCEL_COMMAND_NAME, -1);
            buildCancelEvents = applicationObject.Events.get_CommandEvents(buildCancelCommand.Guid, buildCancelCommand.ID);
            buildCancelEvents.BeforeExecute += OnBuildCancel;

            afterburnerFeaturesCommandEnabled = GetAfterburnerFeaturesCommandState();
        }

        public void Dispose()
        {
            buildCancelEvents.BeforeExecute -= OnBuildCancel;
            buildEvents.OnBuildProjConfigDone -= OnBuildProjConfigDone;
            buildEvents.OnBuildDone -= OnBuildDone;
            buildEvents.OnBuildBegin -= OnBuildBegin;
            monitorSelection.UnadviseSelectionEvents(selectionEventsCookie);
        }
        #endregion

        #region Command_States
        /// <summary>Raised with the new state when AfterburnerFeaturesCommandEnabled changes.</summary>
        public event Action<bool?> AfterburnerFeaturesCommandEnabledChanged;

        /// <summary>
        /// Null hides the command (no solution), false shows it disabled (a build runs), true
        /// enables it.
        /// </summary>
        public bool? AfterburnerFeaturesCommandEnabled
        {
            get { return afterburnerFeaturesCommandEnabled; }
        }

        /// <summary>The Threads Map command needs the threads-map viewer installed.</summary>
        public bool ThreadsMapCommandEnabled
        {
            get { return File.Exists(Path.Combine(Utils.InstallationPath, Constants.THREADS_MAP_ASSEMBLY_NAME + ".dll")); }
        }

        private bool? GetAfterburnerFeaturesCommandState()
        {
            int solutionExists;
            monitorSelection.IsCmdUIContextActive(solutionExistsCookie, out solutionExists);
            if (solutionExists == 0)
            {
                return null;
            }
            return !building;
        }

        private void UpdateAfterburnerFeaturesCommandState()
        {
            bool? state = GetAfterburnerFeaturesCommandState();
            if (state != afterburnerFeaturesCommandEnabled)
            {
                afterburnerFeaturesCommandEnabled = state;
                if (AfterburnerFeaturesCommandEnabledChanged != null)
                {
                    AfterburnerFeaturesCommandEnabledChanged(state);
                }
            }
        }
        #endregion

        #region IVsSelectionEvents_Methods
        public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld,
            IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
        {
            UpdateAfterburnerFeaturesCommandState();
            return 0;
        }

        public int OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
        {
            return 0;
        }

        public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
        {
            UpdateAfterburnerFeaturesCommandState();
            return 0;
        }
        #endregion

        #region Commands
        public void ExecuteAfterburnerFeaturesCommand()
        {
            try
            {
                List<Project> projects = GetProjects(applicationObject.Solution.Projects);
                string[] projectNames = new string[projects.Count];
                ReassemblerFeature[] features = new ReassemblerFeature[projects.Count];
                for (int i = 0; i < projects.Count; ++i)
                {
                    projectNames[i] = projects[i].Name;
                    features[i] = GetProjectFeatures(projects[i]);
                }

                using (FeaturesForm form = new FeaturesForm(projectNames, features, Reassembler.Reassembler.DeadlockDetectionStacks))
                {
                    if (form.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    for (int i = 0; i < projects.Count; ++i)
                    {
                        Globals globals = projects[i].Globals;
                        globals[FEATURES_GLOBAL_NAME] = ((int)form.Features[i]).ToString();
                        globals.set_VariablePersists(FEATURES_GLOBAL_NAME, true);
                    }
                    Reassembler.Reassembler.DeadlockDetectionStacks = form.DeadlockDetectionStacks;
                }
            }
            catch (Exception e)
            {
                ReportError("Afterburner features error", e);
            }
        }

        /// <summary>
        /// varIn is the report folder, from the command window or from the Reporter.
        /// </summary>
        public void ExecuteThreadsMapToolCommand(Common.Func<IDataProcessor<string>> getThreadsMapTool,
            Action<IDataProcessor<string>> showThreadsMapTool, object varIn)
        {
            string reportDirPath = varIn as string;
            try
            {
                IDataProcessor<string> threadsMapTool = getThreadsMapTool();
                threadsMapTool.ExceptionHandler = delegate(Exception e) { ReportError("Threads Map error", e); };
                if (!String.IsNullOrEmpty(reportDirPath))
                {
                    threadsMapTool.Data = reportDirPath.Trim('"');
                }
                showThreadsMapTool(threadsMapTool);
            }
            catch (Exception e)
            {
                ReportError("Failed to show Threads Map " + reportDirPath, e);
            }
        }

        public void ExecuteOnlineHelpCommand()
        {
            try
            {
                Navigate(Constants.ONLINE_HELP_URL);
            }
            catch (Exception e)
            {
                ReportError("Online help error", e);
            }
        }

        public void ExecuteAboutAfterburnerCommand()
        {
            try
            {
                using (AboutForm form = new AboutForm(Navigate))
                {
                    form.ShowDialog();
                }
            }
            catch (Exception e)
            {
                ReportError("About Afterburner error", e);
            }
        }
        #endregion

        #region Build_Events
        private void OnBuildBegin(vsBuildScope scope, vsBuildAction action)
        {
            CancelState.Cancel = false;
            building = true;
            UpdateAfterburnerFeaturesCommandState();
        }

        private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            building = false;
            UpdateAfterburnerFeaturesCommandState();
        }

        private void OnBuildCancel(string guid, int id, object customIn, object customOut, ref bool cancelDefault)
        {
            CancelState.Cancel = true;
        }

        /// <summary>
        /// Rewrites the output of a successfully built project that has features selected.
        /// </summary>
        private void OnBuildProjConfigDone(string projectName, string projectConfig, string platform, string solutionConfig, bool success)
        {
            string assemblyPath = null;
            try
            {
                if (!success || CancelState.Cancel)
                {
                    return;
                }

                Project project = applicationObject.Solution.Item(projectName);
                ReassemblerFeature features = GetProjectFeatures(project);
                if (features == ReassemblerFeature.None)
                {
                    return;
                }

                Properties projectProperties = project.Properties;
                Properties configProperties = project.ConfigurationManager.Item(projectConfig, platform).Properties;
                string projectDirPath = (string)GetProperty(projectProperties, "FullPath");
                assemblyPath = Path.Combine(Path.Combine(projectDirPath, (string)GetProperty(configProperties, "OutputPath")),
                    (string)GetProperty(projectProperties, "OutputFileName"));

                string keyFile = null;
                if (Convert.ToBoolean(GetProperty(projectProperties, "SignAssembly")))
                {
                    keyFile = GetProperty(projectProperties, "AssemblyOriginatorKeyFile") as string;
                    keyFile = String.IsNullOrEmpty(keyFile) ? null : Path.Combine(projectDirPath, keyFile);
                }
                string keyContainer = GetProperty(projectProperties, "AssemblyKeyContainerName") as string;

                Reassembler.Reassembler reassembler = new Reassembler.Reassembler(
                    project.FullName,
                    assemblyPath,
                    ToLong(GetProperty(projectProperties, "TargetFramework"), FrameworkUtilFacade.DEFAULT_TARGET_FRAMEWORK),
                    true,
                    Convert.ToBoolean(GetProperty(configProperties, "Optimize")),
                    ToLong(GetProperty(configProperties, "BaseAddress"), FrameworkUtilFacade.DEFAULT_BASE_ADDRESS),
                    ToLong(GetProperty(configProperties, "FileAlignment"), FrameworkUtilFacade.DEFAULT_FILE_ALLIGNMENT),
                    ToEnum(GetProperty(configProperties, "PlatformTarget"), FrameworkUtilFacade.PlatformTarget.AnyCPU),
                    ToEnum(GetProperty(configProperties, "DebugInfo"), FrameworkUtilFacade.DebugInfo.none),
                    keyFile,
                    String.IsNullOrEmpty(keyContainer) ? null : keyContainer,
                    userOutput);

                userOutput.WriteLine("Afterburner: applying " + features + " to " + assemblyPath);
                try
                {
                    RunCancellable(delegate { reassembler.ApplyFeatures(features); });
                    userOutput.WriteLine("Afterburner: " + assemblyPath + " done");
                }
                finally
                {
                    reassembler.RemoveTempFiles();
                }
            }
            catch (AfterburnerAlreadyAppliedException)
            {
                userOutput.WriteLine("Afterburner: " + assemblyPath + " has Afterburner applied already, left as it is");
            }
            catch (ThreadInterruptedException)
            {
                userOutput.WriteLine("Afterburner: " + assemblyPath + " canceled");
            }
            catch (Exception e)
            {
                ReportError("Afterburner failed to apply features to " + assemblyPath, e);
            }
        }

        /// <summary>
        /// Runs the work on its own thread and keeps the host responsive meanwhile, so that a
        /// Build.Cancel reaches CancelState while the tools run.
        /// </summary>
        private static void RunCancellable(ThreadStart work)
        {
            Exception workException = null;
            System.Threading.Thread worker = new System.Threading.Thread(delegate()
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    workException = e;
                }
            });
            worker.Start();
            while (!worker.Join(Constants.BUILD_CANCEL_CHECK_INTERVAL_MS))
            {
                Application.DoEvents();
            }
            if (workException != null)
            {
                throw workException;
            }
        }
        #endregion

        #region Private_Methods
        private static List<Project> GetProjects(Projects solutionProjects)
        {
            List<Project> projects = new List<Project>();
            foreach (Project project in solutionProjects)
            {
                AddProject(project, projects);
            }
            return projects;
        }

        private static void AddProject(Project project, List<Project> projects)
        {
            if (project.Kind != ProjectKinds.vsProjectKindSolutionFolder)
            {
                projects.Add(project);
                return;
            }
            foreach (ProjectItem item in project.ProjectItems)
            {
                if (item.SubProject != null)
                {
                    AddProject(item.SubProject, projects);
                }
            }
        }

        private static ReassemblerFeature GetProjectFeatures(Project project)
        {
            Globals globals = project.Globals;
            if (!globals.get_VariableExists(FEATURES_GLOBAL_NAME))
            {
                return ReassemblerFeature.None;
            }
            return (ReassemblerFeature)Convert.ToInt32(globals[FEATURES_GLOBAL_NAME]);
        }

        /// <summary>Null when the project kind has no such property.</summary>
        private static object GetProperty(Properties properties, string name)
        {
            try
            {
                return properties.Item(name).Value;
            }
            catch
            {
                return null;
            }
        }

        private static long ToLong(object value, long defaultValue)
        {
            return value == null ? defaultValue : Convert.ToInt64(value);
        }

        private static T ToEnum<T>(object value, T defaultValue)
        {
            try
            {
                return (T)Enum.Parse(typeof(T), value.ToString(), true);
            }
            catch
            {
                return defaultValue;
            }
        }

        private void Navigate(string url)
        {
            applicationObject.ItemOperations.Navigate(url, vsNavigateOptions.vsNavigateOptionsNewWindow);
        }

        private void ReportError(string message, Exception e)
        {
            CompileTimeLogger.LogException(message, e);
            userOutput.WriteLine(message + ": " + e.Message);
        }
        #endregion
    }
}
