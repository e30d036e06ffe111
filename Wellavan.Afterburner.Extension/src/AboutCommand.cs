/*
 * Registers the About menu command and, when it is invoked, hands off to the package's Integration
 * object. InitializeAsync must run after the package has built Integration. It fetches the menu
 * service on the main thread, builds the one instance and keeps it in Instance until Dispose
 * clears that reference.
 */
namespace Wellavan.Afterburner.Extension
{
    using Microsoft.VisualStudio.Shell;
    using System;
    using System.ComponentModel.Design;
    using System.Threading.Tasks;

    internal sealed class AboutCommand : IDisposable
    {
        public const int CommandId = 0x03DB;
        private readonly AfterburnerPackage package;

        private AboutCommand(AfterburnerPackage package, OleMenuCommandService commandService)
        {
            // Any failure here, null arguments included, is logged rather than rethrown, so
            // InitializeAsync still stores the instance.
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
                Common.CompileTimeLogger.LogException("About Afterburner command initialization error", ex);
            }
        }

        public void Dispose()
        {
            Instance = null;
        }

        public static readonly Guid CommandSet = new Guid("84bb8e88-b9ed-4574-b720-1eb76cbabd51");
        public static AboutCommand Instance { get; private set; }

        public static async Task InitializeAsync(AfterburnerPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            // The as cast yields null when the service is missing or of another type; the
            // constructor then throws and logs.
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new AboutCommand(package, commandService);
        }

        private void MenuItemCallback(object sender, EventArgs e)
        {
            this.package.Integration.ExecuteAboutAfterburnerCommand();
        }
    }
}
