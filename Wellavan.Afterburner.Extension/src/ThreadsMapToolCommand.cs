namespace Wellavan.Afterburner.Extension
{
    using Common;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using System;
    using System.ComponentModel.Design;
    using System.Threading.Tasks;

    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class ThreadsMapToolCommand : IDisposable
    {
        /// <summary>
        /// The "$" parameter description lets the command take one argument from the command
        /// window, which arrives as InValue.
        /// </summary>
        public const int CommandId = 0x007B;
        private readonly AfterburnerPackage package;
        private readonly OleMenuCommand command;

        private ThreadsMapToolCommand(
            AfterburnerPackage package,
            OleMenuCommandService commandService)
        {
            try
            {
                this.package = package ?? throw new ArgumentNullException("package");
                commandService = commandService ?? throw new ArgumentNullException("commandService");

                CommandID menuCommandID = new CommandID(CommandSet, CommandId);
                this.command = new OleMenuCommand(this.ShowToolWindow, menuCommandID);
                this.command.ParametersDescription = "$";
                // Enabled is set only once here, because the status handler below is empty and
                // does not refresh it.
                this.command.Enabled = package.Integration.ThreadsMapCommandEnabled;
                this.command.BeforeQueryStatus += this.Command_BeforeQueryStatus;

                commandService.AddCommand(this.command);
            }
            catch (Exception ex)
            {
                Common.CompileTimeLogger.LogException("Threads Map command initialization error", ex);
            }
        }

        public static readonly Guid CommandSet = new Guid("84bb8e88-b9ed-4574-b720-1eb76cbabd51");

        public void Dispose()
        {
            this.command.BeforeQueryStatus -= this.Command_BeforeQueryStatus;
            Instance = null;
        }

        public static ThreadsMapToolCommand Instance { get; private set; }

        public static async Task InitializeAsync(AfterburnerPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new ThreadsMapToolCommand(package, commandService);
        }

        /// <summary>
        /// The integration receives delegates rather than the window, so it can decide whether and
        /// when the tool window is created and shown.
        /// </summary>
        private void ShowToolWindow(object sender, EventArgs e)
        {
            OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;
            this.package.Integration.ExecuteThreadsMapToolCommand(
                this.GetThreadsMapTool,
                this.ShowThreadsMapTool,
                eventArgs == null ? null : eventArgs.InValue);
        }

        private ThreadsMapTool GetThreadsMapTool()
        {
            // Get the instance number 0 of this tool window. This window is single instance so this instance
            // is actually the only one.
            // The last flag is set to true so that if the tool window does not exists it will be created.
            return this.package.GetThreadsMapTool();
        }

        /// <summary>
        /// The threadsMapTool argument is not used. The window is shown only when it is not already on
        /// screen, so an already visible frame is left where it is.
        /// </summary>
        private void ShowThreadsMapTool(object threadsMapTool)
        {
            IVsWindowFrame windowFrame = this.GetThreadsMapTool().Frame as IVsWindowFrame;
            if (windowFrame == null)
            {
                throw new Exception("Cannot get Threads Map tool frame");
            }

            // ThrowOnFailure turns a failing HRESULT into an exception, which propagates to the
            // integration's caller.
            ErrorHandler.ThrowOnFailure(windowFrame.IsOnScreen(out int isOnScreen));
            if (isOnScreen == 0)
            {
                ErrorHandler.ThrowOnFailure(windowFrame.Show());
            }
        }

        private void Command_BeforeQueryStatus(object sender, EventArgs e)
        {
        }
    }
}
