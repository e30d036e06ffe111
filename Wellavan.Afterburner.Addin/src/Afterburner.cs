/*
 * Implements a Visual Studio add-in that connects to the DTE host and hands its four menu commands
 * to an Integration object created at startup. OnConnection stores the host and add-in objects.
 * Startup runs either from OnConnection or from OnStartupComplete, and must run before QueryStatus
 * or Exec can reach the integration. QueryStatus and Exec match the incoming full command name and
 * pass each request to the integration. The integration reports back through WriteLine, which
 * targets the Build output pane, and through a change event that sets the visibility and enabled
 * state of the feature buttons. Shutdown removes the menu and commands and then disposes the
 * integration.
 */
using System;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;
using System.Windows.Forms;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Integration;

namespace Wellavan.Afterburner.Addin
{
    #region Afterburner_Class
    /// <summary>The object for implementing an Add-In.</summary>
    [ComVisible(true)]
    public partial class Afterburner : IDTExtensibility2, IDTCommandTarget, IUserOutput
    {
        #region Constants
        /// <summary>
        /// These are English names. GetLocalizedPopupMenuName prefixes a language code to such a
        /// name to build a resource key, and falls back to the English name when no entry exists.
        /// </summary>
        private const string BUILD_OUTPUT_PANE_EN_US_NAME = "Build";
        private const string PROJECT_POPUP_MENU_EN_US_NAME = "Project";
        private const string WINDOW_POPUP_MENU_EN_US_NAME = "Window";
        private const string AFTERBURNER_POPUP_MENU_EN_US_NAME = "Afterburner";

        private const string AFTERBURNER_FEATURES_COMMAND_NAME = "AfterburnerFeatures";
        /// <summary>
        /// QueryStatus and Exec compare the incoming commandName against this full name, and
        /// DetachAddinUI looks commands up by it. A command arriving under any other name gets the
        /// unsupported or unhandled branch.
        /// </summary>
        private const string AFTERBURNER_FEATURES_COMMAND_FULL_NAME = "Wellavan.Afterburner.Addin.Afterburner." + AFTERBURNER_FEATURES_COMMAND_NAME;
        private const string AFTERBURNER_FEATURES_COMMAND_TEXT = "Afterburner Features...";
        private const string AFTERBURNER_FEATURES_COMMAND_TOOLTIP = "Select Afterburner features to apply to solution's projects";
        private const int AFTERBURNER_FEATURES_COMMAND_BITMAP_INDEX = 2;
        private const int AFTERBURNER_FEATURES_COMMAND_MENU_INDEX = 1;

        private const string THREADS_MAP_TOOL_COMMAND_NAME = "ThreadsMapTool";
        private const string THREADS_MAP_TOOL_COMMAND_FULL_NAME = "Wellavan.Afterburner.Addin.Afterburner." + THREADS_MAP_TOOL_COMMAND_NAME;
        private const string THREADS_MAP_TOOL_COMMAND_TEXT = "Threads Map";
        private const string THREADS_MAP_TOOL_COMMAND_TOOLTIP = "Display Threads Map tool";
        private const int THREADS_MAP_TOOL_COMMAND_BITMAP_INDEX = 4;
        private const int THREADS_MAP_TOOL_COMMAND_MENU_INDEX = 2;

        private const string ONLINE_HELP_COMMAND_NAME = "OnlineHelp";
        private const string ONLINE_HELP_COMMAND_FULL_NAME = "Wellavan.Afterburner.Addin.Afterburner." + ONLINE_HELP_COMMAND_NAME;
        private const string ONLINE_HELP_COMMAND_TEXT = "Online Help";
        private const string ONLINE_HELP_COMMAND_TOOLTIP = "Browse to Afterburner help web page";
        private const int ONLINE_HELP_COMMAND_BITMAP_INDEX = 3;
        private const int ONLINE_HELP_COMMAND_MENU_INDEX = 3;

        private const string ABOUT_AFTERBURNER_COMMAND_NAME = "AboutAfterburner";
        private const string ABOUT_AFTERBURNER_COMMAND_FULL_NAME = "Wellavan.Afterburner.Addin.Afterburner." + ABOUT_AFTERBURNER_COMMAND_NAME;
        private const string ABOUT_AFTERBURNER_COMMAND_TEXT = "About Afterburner...";
        private const string ABOUT_AFTERBURNER_COMMAND_TOOLTIP = "About Wellavan Afterburner Add-In";
        private const int ABOUT_AFTERBURNER_COMMAND_BITMAP_INDEX = 1;
        private const int ABOUT_AFTERBURNER_COMMAND_MENU_INDEX = 4;

        private const int TRUE = 1;
        private const int FALSE = 0;
        #endregion

        #region Private_Data_Members
        /// <summary>
        /// Set in OnConnection. GetService casts it to the OLE service provider, WriteLine reaches
        /// the output window through it, and GetLocalizedPopupMenuName reads its LocaleID.
        /// </summary>
        private DTE2 applicationObject;
        private AddIn addInInstance;
        /// <summary>
        /// Stays null until Startup and becomes null again after Shutdown. In either window,
        /// QueryStatus and Exec throw on dereference, and their catch blocks log the error.
        /// </summary>
        private Integration.Integration integration = null;

        /// <summary>
        /// Looked up lazily by WriteLine and cached. If the lookup fails, it stays null and the
        /// next call retries.
        /// </summary>
        private OutputWindowPane outputWindowPane = null;

        private Command afterburnerFeaturesCommand = null;
        private Command threadsMapToolCommand = null;
        private Command onlineHelpCommand = null;
        private Command aboutAfterburnerCommand = null;

        /// <summary>
        /// Removed by DetachAddinUI. DetachAddinUI dereferences it without a null check.
        /// </summary>
        private CommandBarPopup afterburnerMenu = null;
        /// <summary>
        /// The same feature command appears on two menus.
        /// OnAfterburnerFeaturesCommandEnabledChanged updates both buttons, skipping whichever is
        /// null.
        /// </summary>
        private CommandBarButton afterburnerFeaturesOnProjectMenuCommandButton = null;
        private CommandBarButton afterburnerFeaturesOnAfterburnerMenuCommandButton = null;
        private CommandBarButton threadsMapToolCommandButton = null;
        private CommandBarButton onlineHelpCommandButton = null;
        private CommandBarButton aboutAfterburnerCommandButton = null;

        /// <summary>
        /// GetThreadsMapTool creates this window together with its control. If either one is null,
        /// both are created again.
        /// </summary>
        private Window threadsMapToolWindow = null;
        private IDataProcessor<string> threadsMapToolControl = null;
        #endregion

        #region Ctor_Dtor
        /// <summary>Constructor implementation.</summary>
        public Afterburner()
        {
        }
        #endregion

        #region IDTExtensibility2_Methods
        /// <summary>Handles Add-In entry.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-In is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-In.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // Any exception is logged here rather than passed back to the host, so a failed
            // connection leaves the add-in loaded but without integration.
            try
            {
                applicationObject = (DTE2)application;
                addInInstance = (AddIn)addInInst;
                switch (connectMode)
                {
                    // Only a load after IDE startup calls Startup from here. For a load during
                    // startup, this method does nothing and OnStartupComplete calls Startup
                    // instead.
                    case ext_ConnectMode.ext_cm_AfterStartup:
                        Startup();
                        break;
                    // These modes only store the host objects above.
                    case ext_ConnectMode.ext_cm_Startup:
                        break;
                    case ext_ConnectMode.ext_cm_External:
                        break;
                    case ext_ConnectMode.ext_cm_CommandLine:
                        break;
                    case ext_ConnectMode.ext_cm_Solution:
                        break;
                    case ext_ConnectMode.ext_cm_UISetup:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                CompileTimeLogger.LogException("Connection error", e);
            }
        }

        /// <summary>Handles Add-In exit.</summary>
        /// <param term='disconnectMode'>Describes how the Add-In is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            try
            {
                switch (disconnectMode)
                {
                    // Host shutdown and the user unloading the add-in both tear everything down.
                    // Closing a solution or finishing UI setup keeps the integration and menus in
                    // place.
                    case ext_DisconnectMode.ext_dm_HostShutdown:
                    case ext_DisconnectMode.ext_dm_UserClosed:
                        Shutdown();
                        break;
                    case ext_DisconnectMode.ext_dm_SolutionClosed:
                    case ext_DisconnectMode.ext_dm_UISetupComplete:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                CompileTimeLogger.LogException("Disconnection error", e);
            }
        }

        /// <summary>Handles changes to the Add-Ins.</summary>        
        /// <param term='custom'>An array of update-specific data.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>Handles changes to the Add-In startup status.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                // Startup builds a new integration and attaches the UI.
                Startup();
            }
            catch (Exception e)
            {
                CompileTimeLogger.LogException("Startup complete error", e);
            }
        }

        /// <summary>Handles Add-In shutdown sequence.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
        }
        #endregion

        #region IDTCommandTarget_Methods
        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface.</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Status is set only when no text is requested. For name or status text requests,
            // status and commandText come back unchanged.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                try
                {
                    switch (commandName)
                    {
                        case AFTERBURNER_FEATURES_COMMAND_FULL_NAME:
                             // The nullable value has three states: null shows the command as
                             // supported but invisible, true shows it enabled, and false shows it
                             // supported but disabled. OnAfterburnerFeaturesCommandEnabledChanged
                             // applies the same mapping to the buttons.
                             bool? enabled = integration.AfterburnerFeaturesCommandEnabled;
                             if (enabled == null)
                             {
                                status = vsCommandStatus.vsCommandStatusSupported |
                                         vsCommandStatus.vsCommandStatusInvisible;
                             }
                             else if (enabled.Value)
                             {
                                 status = vsCommandStatus.vsCommandStatusEnabled |
                                         vsCommandStatus.vsCommandStatusSupported;
                             }
                             else
                             {
                                 status = vsCommandStatus.vsCommandStatusSupported;
                             }
                             break;
                        case THREADS_MAP_TOOL_COMMAND_FULL_NAME:
                            // This command has only two states, so it stays visible and is merely
                            // enabled or disabled.
                            if (integration.ThreadsMapCommandEnabled)
                            {
                                status = vsCommandStatus.vsCommandStatusEnabled |
                                          vsCommandStatus.vsCommandStatusSupported;
                            }
                            else
                            {
                                status = vsCommandStatus.vsCommandStatusSupported;
                            }
                            break;
                        // Help and About depend on no integration state, so they are reported
                        // enabled whenever the switch is reached.
                        case ONLINE_HELP_COMMAND_FULL_NAME:
                            status = vsCommandStatus.vsCommandStatusEnabled |
                                      vsCommandStatus.vsCommandStatusSupported;
                            break;
                        case ABOUT_AFTERBURNER_COMMAND_FULL_NAME:
                            status = vsCommandStatus.vsCommandStatusEnabled |
                                      vsCommandStatus.vsCommandStatusSupported;
                            break;
                        default:
                            // Reporting unsupported lets the host route any other command
                            // elsewhere.
                            status = vsCommandStatus.vsCommandStatusUnsupported;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // If integration is null, the NullReferenceException from the first two cases
                    // ends up here and status keeps its incoming value.
                    CompileTimeLogger.LogException("Query status error", e);
                }
            }
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            try
            {
                // Cleared first, so unknown names, non-default execute options and exceptions
                // thrown by an integration call all report the command as not handled.
                handled = false;
                // Only the default execute option runs a command. Any other option returns with
                // handled false.
                if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
                {
                    if (commandName == AFTERBURNER_FEATURES_COMMAND_FULL_NAME)
                    {
                        integration.ExecuteAfterburnerFeaturesCommand();
                        handled = true;
                    }
                    else if (commandName == THREADS_MAP_TOOL_COMMAND_FULL_NAME)
                    {
                        // Two delegates are passed: GetThreadsMapTool creates or returns the
                        // cached tool control, and ShowThreadsMapTool makes its window visible.
                        // The integration decides when to call them and with what varIn.
                        integration.ExecuteThreadsMapToolCommand(
                            new Common.Func<IDataProcessor<string>>(GetThreadsMapTool), 
                            new Action<IDataProcessor<string>>(ShowThreadsMapTool), 
                            varIn);

                        handled = true;
                    }
                    else if (commandName == ONLINE_HELP_COMMAND_FULL_NAME)
                    {
                        integration.ExecuteOnlineHelpCommand();
                        handled = true;
                    }
                    else if (commandName == ABOUT_AFTERBURNER_COMMAND_FULL_NAME)
                    {
                        integration.ExecuteAboutAfterburnerCommand();
                        handled = true;
                    }
                }
            }
            catch (Exception e)
            {
                CompileTimeLogger.LogException("Execution error", e);
            }
        }
        #endregion

        #region IUserOutput methods
        /// <summary>
        /// Writes one line to the output pane whose name is localized from "Build", and activates
        /// that pane first.
        /// </summary>
        public void WriteLine(string message)
        {
            try
            {
                // The pane name depends on the IDE language, so the English name is translated
                // before the lookup.
                if (outputWindowPane == null)
                {
                    string outputPaneName = GetLocalizedPopupMenuName(BUILD_OUTPUT_PANE_EN_US_NAME);
                    outputWindowPane = applicationObject.ToolWindows.OutputWindow.OutputWindowPanes.Item(outputPaneName);
                }
                outputWindowPane.Activate();
 
                /* A hack to make certain I see in "Build" pane */
                outputWindowPane.OutputString( message + "\r\n" );
            }
            catch
            {
                // Any failure, including an unresolved pane name or a null applicationObject,
                // shows the message in a modal box instead, so no message is lost.
                MessageBox.Show(message, "Wellavan Afterburner Add-In", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        #endregion

        #region Private_Methods
        /// <summary>
        /// The integration receives the host, the selection-monitor service and this object as its
        /// output sink. The handler is attached before AttachAddinUI, and its null checks on the
        /// buttons make any event raised before the buttons exist a no-op.
        /// </summary>
        private void Startup()
        {
            integration = new Integration.Integration(
                applicationObject, 
                GetService<IVsMonitorSelection>(),
                this);

            integration.AfterburnerFeaturesCommandEnabledChanged += OnAfterburnerFeaturesCommandEnabledChanged;

            AttachAddinUI();
        }

        /// <summary>
        /// Removes the UI first, then clears the tool control's data, unsubscribes before Dispose
        /// so no further callbacks arrive, and nulls the field. Calling Shutdown a second time
        /// would throw on the null integration, and the caller's catch would log it.
        /// </summary>
        private void Shutdown()
        {
            DetachAddinUI();

            if (threadsMapToolControl != null)
            {
                threadsMapToolControl.Data = null;
            }

            integration.AfterburnerFeaturesCommandEnabledChanged -= OnAfterburnerFeaturesCommandEnabledChanged;
            integration.Dispose();
            integration = null;
        }

        private void DetachAddinUI()
        {
            afterburnerMenu.Delete(true);

            // Commands.Item with index 0 looks a command up by full name. An exception on any one
            // of these lines skips the remaining deletions and the rest of Shutdown, and
            // OnDisconnection logs it.
            applicationObject.Commands.Item(AFTERBURNER_FEATURES_COMMAND_FULL_NAME, 0).Delete();
            applicationObject.Commands.Item(THREADS_MAP_TOOL_COMMAND_FULL_NAME, 0).Delete();
            applicationObject.Commands.Item(ONLINE_HELP_COMMAND_FULL_NAME, 0).Delete();
            applicationObject.Commands.Item(ABOUT_AFTERBURNER_COMMAND_FULL_NAME, 0).Delete();
        }

        /// <summary>
        /// Queries the host's OLE service provider, using the GUID of T as both the service id and
        /// the interface id.
        /// </summary>
        private T GetService<T>()
        {
            Guid serviceGuid = typeof(T).GUID;
            Guid interfaceGuid = typeof(T).GUID;
            Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)applicationObject;

            IntPtr pService;
            int hr = serviceProvider.QueryService(ref serviceGuid, ref interfaceGuid, out pService);

            T result = default(T);
            // ThrowExceptionForHR throws only for failure HRESULTs. A success code such as 1
            // passes through without throwing, skips the branch below and returns default(T).
            if (hr != 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
            else if (!pService.Equals(IntPtr.Zero))
            {
                // GetObjectForIUnknown wraps the pointer in a runtime callable wrapper that holds
                // its own reference. Release then drops the reference QueryService returned, so
                // the COM object is not leaked.
                result = (T)Marshal.GetObjectForIUnknown(pService);
                Marshal.Release(pService);
            }

            return result;
        }

        /// <summary>
        /// Builds the resource key as the IDE language prefix plus the English name. For example,
        /// LocaleID 1031 gives "de" and the key "deBuild", and 1033 gives "enBuild".
        /// </summary>
        private string GetLocalizedPopupMenuName(string menuName)
        {
            string localizedMenuName;
            try
            {
                string localizedMenuNameKey;
                System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("Wellavan.Afterburner.Addin.CommandBarStrings", System.Reflection.Assembly.GetExecutingAssembly());
                System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(this.applicationObject.LocaleID);
                // Chinese alone is keyed by the parent culture's full Name rather than the shared
                // two-letter code "zh", so different Chinese variants can map to different keys.
                if (cultureInfo.TwoLetterISOLanguageName == "zh")
                {
                    System.Globalization.CultureInfo parentCultureInfo = cultureInfo.Parent;
                    localizedMenuNameKey = parentCultureInfo.Name + menuName;
                }
                else
                {
                    localizedMenuNameKey = cultureInfo.TwoLetterISOLanguageName + menuName;
                }
                // GetString returns null when the key is absent: the English name is used then.
                localizedMenuName = resourceManager.GetString(localizedMenuNameKey) ?? menuName;
            }
            catch
            {
                // An invalid LocaleID, a missing resource set or a null applicationObject all fall
                // back to the English name.
                localizedMenuName = menuName;
            }

            return localizedMenuName;
        }

        /// <summary>
        /// Creates the tool window on first use and reuses it afterwards. The host supplies the
        /// hosted control through the threadsMap out parameter.
        /// </summary>
        private IDataProcessor<string> GetThreadsMapTool()
        {
            if ((threadsMapToolWindow == null) || (threadsMapToolControl == null))
            {
                object threadsMap = null;

                // A fresh GUID is generated for each creation, so a recreated window gets a new
                // identity.
                threadsMapToolWindow = (applicationObject.Windows as Windows2).CreateToolWindow2(
                    addInInstance,
                    Path.Combine(Utils.InstallationPath, "Wellavan.Afterburner.ThreadsMap.dll"),
                    "Wellavan.Afterburner.ThreadsMap.ThreadsMapHost",
                    THREADS_MAP_TOOL_COMMAND_TEXT,
                    "{" + System.Guid.NewGuid().ToString() + "}",
                    ref threadsMap);

                // Sets the initial window size to 1200 by 800.
                threadsMapToolWindow.Width = 1200;
                threadsMapToolWindow.Height = 800;

                // If the hosted control does not implement IDataProcessor<string>, this cast
                // throws after the window is already assigned. The control then stays null, so the
                // next call creates the window again.
                threadsMapToolControl = (IDataProcessor<string>)threadsMap;
            }

            return threadsMapToolControl;
        }

        /// <summary>
        /// The argument is not read. The method shows and focuses the cached window, and does
        /// nothing if GetThreadsMapTool has not created one.
        /// </summary>
        private void ShowThreadsMapTool(object threadsMapTool)
        {
            if (threadsMapToolWindow != null)
            {
                threadsMapToolWindow.Visible = true;
                threadsMapToolWindow.Activate();
            }
        }

        /// <summary>
        /// Uses the same three-state mapping as QueryStatus: null hides the buttons, true shows
        /// them enabled, and false shows them disabled.
        /// </summary>
        private void OnAfterburnerFeaturesCommandEnabledChanged(bool? state)
        {
            bool visible;
            bool enabled;

            if (state == null)
            {
                visible = false;
                enabled = false;
            }
            else if (state.Value == true)
            {
                visible = true;
                enabled = true;
            }
            else
            {
                visible = true;
                enabled = false;
            }

            if (afterburnerFeaturesOnProjectMenuCommandButton != null)
            {
                afterburnerFeaturesOnProjectMenuCommandButton.Visible = visible;
                afterburnerFeaturesOnProjectMenuCommandButton.Enabled = enabled;
            }

            if (afterburnerFeaturesOnAfterburnerMenuCommandButton != null)
            {
                afterburnerFeaturesOnAfterburnerMenuCommandButton.Visible = visible;
                afterburnerFeaturesOnAfterburnerMenuCommandButton.Enabled = enabled;
            }
        }
        #endregion
    }
    #endregion
}
