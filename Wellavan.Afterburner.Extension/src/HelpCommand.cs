/*
 * Registers the Online Help command on the same command set as the other commands, told apart by
 * CommandId, and forwards invocations to Integration.ExecuteOnlineHelpCommand. One instance is
 * kept in Instance, and Dispose only clears that reference.
 */
namespace Wellavan.Afterburner.Extension
{
    using Microsoft.VisualStudio.Shell;
    using System;
    using System.ComponentModel.Design;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    internal sealed class HelpCommand : IDisposable
    {
        public const int CommandId = 0x0100;

        private readonly AfterburnerPackage package;

        private HelpCommand(AfterburnerPackage package, OleMenuCommandService commandService)
        {
            // Errors, a null service among them, are logged instead of thrown, so Instance is
            // still assigned by InitializeAsync.
            try
            {
                this.package = package ?? throw new ArgumentNullException("package");
                commandService = commandService ?? throw new ArgumentNullException("commandService");

                CommandID menuCommandID = new CommandID(CommandSet, CommandId);
                MenuCommand menuItem = new MenuCommand(this.MenuItemCallback, menuCommandID);
                commandService.AddCommand(menuItem);
            }
            catch (Exception ex)
            {
                Common.CompileTimeLogger.LogException("Online Help command initialization error", ex);
            }
        }

        public void Dispose()
        {
            Instance = null;
        }

        public static readonly Guid CommandSet = new Guid("84bb8e88-b9ed-4574-b720-1eb76cbabd51");
        public static HelpCommand Instance { get; private set; }

        public static async Task InitializeAsync(AfterburnerPackage package)
        {
            // The command service is fetched and the command added on the main thread; the switch
            // ends with a cancellation exception if the package is being disposed.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new HelpCommand(package, commandService);
        }

        private void MenuItemCallback(object sender, EventArgs e)
        {
            this.package.Integration.ExecuteOnlineHelpCommand();
        }
    }
}
