using System;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace Wellavan.Afterburner.Addin
{
    public partial class Afterburner
    {
        #region Private_Methods
        /// <summary>
        /// Creates the four commands and puts them on an "Afterburner" menu before "Window"; the
        /// features command goes on the "Project" menu too.
        /// </summary>
        private void AttachAddinUI()
        {
            Commands2 commands = (Commands2)applicationObject.Commands;
            CommandBar menuBarCommandBar = ((CommandBars)applicationObject.CommandBars)["MenuBar"];

            CommandBarControl windowMenu = menuBarCommandBar.Controls[GetLocalizedPopupMenuName(WINDOW_POPUP_MENU_EN_US_NAME)];
            CommandBarPopup projectMenu = (CommandBarPopup)menuBarCommandBar.Controls[GetLocalizedPopupMenuName(PROJECT_POPUP_MENU_EN_US_NAME)];

            afterburnerMenu = (CommandBarPopup)menuBarCommandBar.Controls.Add(
                MsoControlType.msoControlPopup, Type.Missing, Type.Missing, windowMenu.Index, true);
            afterburnerMenu.Caption = AFTERBURNER_POPUP_MENU_EN_US_NAME;

            afterburnerFeaturesCommand = AddNamedCommand(commands, AFTERBURNER_FEATURES_COMMAND_NAME,
                AFTERBURNER_FEATURES_COMMAND_TEXT, AFTERBURNER_FEATURES_COMMAND_TOOLTIP, AFTERBURNER_FEATURES_COMMAND_BITMAP_INDEX);
            threadsMapToolCommand = AddNamedCommand(commands, THREADS_MAP_TOOL_COMMAND_NAME,
                THREADS_MAP_TOOL_COMMAND_TEXT, THREADS_MAP_TOOL_COMMAND_TOOLTIP, THREADS_MAP_TOOL_COMMAND_BITMAP_INDEX);
            onlineHelpCommand = AddNamedCommand(commands, ONLINE_HELP_COMMAND_NAME,
                ONLINE_HELP_COMMAND_TEXT, ONLINE_HELP_COMMAND_TOOLTIP, ONLINE_HELP_COMMAND_BITMAP_INDEX);
            aboutAfterburnerCommand = AddNamedCommand(commands, ABOUT_AFTERBURNER_COMMAND_NAME,
                ABOUT_AFTERBURNER_COMMAND_TEXT, ABOUT_AFTERBURNER_COMMAND_TOOLTIP, ABOUT_AFTERBURNER_COMMAND_BITMAP_INDEX);

            afterburnerFeaturesOnAfterburnerMenuCommandButton = (CommandBarButton)afterburnerFeaturesCommand.AddControl(
                afterburnerMenu.CommandBar, AFTERBURNER_FEATURES_COMMAND_MENU_INDEX);
            threadsMapToolCommandButton = (CommandBarButton)threadsMapToolCommand.AddControl(
                afterburnerMenu.CommandBar, THREADS_MAP_TOOL_COMMAND_MENU_INDEX);
            onlineHelpCommandButton = (CommandBarButton)onlineHelpCommand.AddControl(
                afterburnerMenu.CommandBar, ONLINE_HELP_COMMAND_MENU_INDEX);
            aboutAfterburnerCommandButton = (CommandBarButton)aboutAfterburnerCommand.AddControl(
                afterburnerMenu.CommandBar, ABOUT_AFTERBURNER_COMMAND_MENU_INDEX);
            afterburnerFeaturesOnProjectMenuCommandButton = (CommandBarButton)afterburnerFeaturesCommand.AddControl(
                projectMenu.CommandBar, projectMenu.CommandBar.Controls.Count + 1);
        }

        /// <summary>The bitmap index names one of the add-in's own bitmaps (Resource 1-4).</summary>
        private Command AddNamedCommand(Commands2 commands, string name, string text, string tooltip, int bitmapIndex)
        {
            object[] contextGuids = new object[] { };
            return commands.AddNamedCommand2(addInInstance, name, text, tooltip, false, bitmapIndex, ref contextGuids,
                (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
                (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
        }
        #endregion
    }
}
