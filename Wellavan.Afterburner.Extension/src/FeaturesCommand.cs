/*
 * Registers a menu command whose visibility and enabled state follow Integration's tri-state
 * AfterburnerFeaturesCommandEnabled value, and whose invocation calls into Integration. The state
 * is applied at construction, again each time the shell queries the command's status, and whenever
 * Integration raises its change event. Dispose detaches both handlers and clears Instance, so it
 * needs package.Integration to still be present.
 */
namespace Wellavan.Afterburner.Extension
{
    using Microsoft.VisualStudio.Shell;
    using System;
    using System.ComponentModel.Design;
    using System.Threading.Tasks;

    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class FeaturesCommand : IDisposable
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x0200;
        private readonly AfterburnerPackage package;
        /// <summary>
        /// OleMenuCommand rather than MenuCommand, since it offers the BeforeQueryStatus event used
        /// below.
        /// </summary>
        private readonly OleMenuCommand command;

        private FeaturesCommand(
            AfterburnerPackage package,
            OleMenuCommandService commandService)
        {
            try
            {
                this.package = package ?? throw new ArgumentNullException("package");
                commandService = commandService ?? throw new ArgumentNullException("commandService");

                CommandID menuCommandID = new CommandID(CommandSet, CommandId);
                this.command = new OleMenuCommand(this.MenuItemCallback, menuCommandID);
                // The state is applied before the command is added, so the command is registered
                // with its current visibility already set.
                this.OnAfterburnerFeaturesCommandEnabledChanged(package.Integration.AfterburnerFeaturesCommandEnabled);
                this.command.BeforeQueryStatus += this.Command_BeforeQueryStatus;

                commandService.AddCommand(this.command);

                package.Integration.AfterburnerFeaturesCommandEnabledChanged += this.OnAfterburnerFeaturesCommandEnabledChanged;
            }
            catch (Exception ex)
            {
                Common.CompileTimeLogger.LogException("Afterburner Features command initialization error", ex);
            }
        }

        /// <summary>
        /// Command set.
        /// </summary>
        public static readonly Guid CommandSet = new Guid("84bb8e88-b9ed-4574-b720-1eb76cbabd51");

        public void Dispose()
        {
            this.command.BeforeQueryStatus -= this.Command_BeforeQueryStatus;
            this.package.Integration.AfterburnerFeaturesCommandEnabledChanged -= this.OnAfterburnerFeaturesCommandEnabledChanged;
            Instance = null;
        }

        public static FeaturesCommand Instance { get; private set; }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        public static async Task InitializeAsync(AfterburnerPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            // A missing or different service gives null here, which the constructor rejects and
            // logs.
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new FeaturesCommand(package, commandService);
        }

        private void MenuItemCallback(object sender, EventArgs e)
        {
            this.package.Integration.ExecuteAfterburnerFeaturesCommand();
        }

        /// <summary>
        /// Null hides the command, false shows it disabled, and true shows it enabled; for example,
        /// false gives Visible true and Enabled false.
        /// </summary>
        private void OnAfterburnerFeaturesCommandEnabledChanged(bool? state)
        {
            this.command.Visible = state != null;
            this.command.Enabled = state != null && (bool)state;
        }

        private void Command_BeforeQueryStatus(object sender, EventArgs e)
        {
            // Re-reads the current value on every status query, so the menu reflects it even if no
            // change event was raised.
            this.OnAfterburnerFeaturesCommandEnabledChanged(this.package.Integration.AfterburnerFeaturesCommandEnabled);
        }
    }
}
