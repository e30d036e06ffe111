/*
 * Hosts the extension in the IDE: on background load it gathers shell services, builds one
 * Integration object around them and then registers the four menu commands, each of which calls
 * back into that object. The Threads Map tool window is found or created on first request and then
 * cached. Dispose tears things down in order: tool data, command instances, then Integration.
 * Messages for the user go to the Build output pane, or to a message box if that pane cannot be
 * used.
 */
namespace Wellavan.Afterburner.Extension
{
    using EnvDTE80;
    using Integration;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("#110", "#112", "2.0 Beta", IconResourceID = 1)]
    [Guid(PACKAGE_GUID_STRING)]
    [ProvideAutoLoad("{10534154-102D-46E2-ABA8-A6BFA25BA0BE}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(ThreadsMapTool), Style = VsDockStyle.MDI)]
    public sealed class AfterburnerPackage : AsyncPackage
    {
        public const string PACKAGE_GUID_STRING = "fdd5b2ae-0532-4a12-bd4c-c3053ad412da";

        /// <summary>
        /// Cached by GetThreadsMapTool; null until the window is first requested, and null again
        /// after Dispose.
        /// </summary>
        private ThreadsMapTool threadsMapTool;

        public AfterburnerPackage()
        {
        }

        public Wellavan.Afterburner.Integration.Integration Integration { get; private set; }

        public ThreadsMapTool GetThreadsMapTool()
        {
            if (this.threadsMapTool == null)
            {
                // Asks for instance 0 with create set to true, so the single window is created
                // when absent; later calls reuse the cached pane.
                this.threadsMapTool = (ThreadsMapTool)this.FindToolWindow(typeof(ThreadsMapTool), 0, true);
            }

            return this.threadsMapTool;
        }

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Any failure is logged and swallowed, so the package can stay loaded with Integration
            // or some commands never set.
            try
            {
                await base.InitializeAsync(cancellationToken, progress);
                await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

                DTE2 dte2 = (DTE2)await this.GetServiceAsync(typeof(EnvDTE.DTE));

                IVsMonitorSelection monitorSelection = (IVsMonitorSelection)await this.GetServiceAsync(typeof(SVsShellMonitorSelection));

                IVsUIShell uiShell = (IVsUIShell)await this.GetServiceAsync(typeof(SVsUIShell));

                IVsOutputWindow outputWindow = (IVsOutputWindow)await this.GetServiceAsync(typeof(SVsOutputWindow));
                UserOutput userOutput = new UserOutput(uiShell, outputWindow);

                // Integration must exist before the commands are set up, because FeaturesCommand
                // and ThreadsMapToolCommand read its state in their constructors.
                this.Integration = new Wellavan.Afterburner.Integration.Integration(dte2, monitorSelection, userOutput);

                await FeaturesCommand.InitializeAsync(this);
                await ThreadsMapToolCommand.InitializeAsync(this);
                await AboutCommand.InitializeAsync(this);
                await HelpCommand.InitializeAsync(this);
            }
            catch (Exception ex)
            {
                Common.CompileTimeLogger.LogException("Package initialization error", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (this.threadsMapTool != null)
                    {
                        // Clearing Data empties the hosted map control before the cached reference
                        // is dropped.
                        this.threadsMapTool.Data = null;
                    }

                    // A partial start leaves some instances, or Integration, null: the rest are
                    // still disposed, and so is the base.
                    FeaturesCommand.Instance?.Dispose();
                    ThreadsMapToolCommand.Instance?.Dispose();
                    AboutCommand.Instance?.Dispose();
                    HelpCommand.Instance?.Dispose();

                    // Integration is disposed only after the commands, since
                    // FeaturesCommand.Dispose still reads package.Integration to detach its
                    // handler.
                    this.Integration?.Dispose();

                    this.threadsMapTool = null;
                    this.Integration = null;
                }

                base.Dispose(disposing);
            }
            catch (Exception ex)
            {
                Common.CompileTimeLogger.LogException("Package cleanup error", ex);
            }
        }

        /// <summary>
        /// Passed to Integration for user-facing messages; sends them to the Build output pane,
        /// falling back to a modal dialog.
        /// </summary>
        private class UserOutput : Common.IUserOutput
        {
            private readonly IVsUIShell uiShell;

            private readonly IVsOutputWindow outputWindow;

            internal UserOutput(IVsUIShell uiShell, IVsOutputWindow outputWindow)
            {
                this.uiShell = uiShell;
                this.outputWindow = outputWindow;
            }

            public void WriteLine(string message)
            {
                try
                {
                    Guid paneGuid = VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid;

                    // The returned code is not checked; if no pane comes back, Activate throws and
                    // the catch shows the message in a dialog instead.
                    this.outputWindow.GetPane(ref paneGuid, out IVsOutputWindowPane paneInterface);
                    paneInterface.Activate();

                    // OutputString writes the text as given, so a line break is appended to keep
                    // each message on its own line.
                    paneInterface.OutputString(message + "\r\n");
                }
                catch
                {
                    Guid clsid = Guid.Empty;

                    // Info icon with a single OK button; the result of the dialog is ignored.
                    this.uiShell.ShowMessageBox(
                        0,
                        ref clsid,
                        "Wellavan Afterburner",
                        message,
                        string.Empty,
                        0,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                        OLEMSGICON.OLEMSGICON_INFO,
                        0,
                        out int result);
                }
            }
        }
    }
}
