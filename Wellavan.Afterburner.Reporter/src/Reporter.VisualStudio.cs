using System;
using EnvDTE;

#pragma warning disable 1591

namespace Wellavan.Afterburner.Reporter
{
  /// <summary>
  /// The actions that RunVisualStudioAction invokes on the running instance of Visual Studio. Each one is
  /// handed the DTE object found in the ROT and returns whether it did its job.
  /// </summary>
  partial class Reporter
  {
    /// <summary>
    /// The Threads Map command of the Afterburner package (VSIX). It takes the report directory as argument.
    /// </summary>
    private const string THREADS_MAP_PACKAGE_COMMAND_NAME = "Afterburner.ThreadsMap";

    /// <summary>
    /// The Threads Map command of the Afterburner add-in. It takes the report directory as argument.
    /// </summary>
    private const string THREADS_MAP_ADDIN_COMMAND_NAME = "Wellavan.Afterburner.Addin.Afterburner.ThreadsMapTool";

    private sealed partial class ReportFileContext
    {
      /// <summary>
      /// Opens the report text file in Visual Studio.
      /// </summary>
      /// <param name="dte">The DTE object of the running instance of Visual Studio.</param>
      /// <returns>Whether the file was opened.</returns>
      public bool OpenReportFile(object dte)
      {
        DTE application = (DTE)dte;
        Window window = application.ItemOperations.OpenFile(reportFilePath, EnvDTE.Constants.vsViewKindTextView);
        if (null == window)
          return false;
        application.MainWindow.Activate();
        return true;
      }
    }

    /// <summary>
    /// Shows the threads map report through the Threads Map command of the Afterburner package.
    /// </summary>
    /// <param name="dte">The DTE object of the running instance of Visual Studio.</param>
    /// <returns>Whether the command was run.</returns>
    private bool ThreadsMapPrimaryAction(object dte)
    {
      return ExecuteThreadsMapCommand((DTE)dte, THREADS_MAP_PACKAGE_COMMAND_NAME);
    }

    /// <summary>
    /// Shows the threads map report through the Threads Map command of the Afterburner add-in.
    /// </summary>
    /// <param name="dte">The DTE object of the running instance of Visual Studio.</param>
    /// <returns>Whether the command was run.</returns>
    private bool ThreadsMapSecondaryAction(object dte)
    {
      return ExecuteThreadsMapCommand((DTE)dte, THREADS_MAP_ADDIN_COMMAND_NAME);
    }

    /// <summary>
    /// Runs a Threads Map command with the threads map report directory as its argument.
    /// </summary>
    /// <param name="dte">The DTE object of the running instance of Visual Studio.</param>
    /// <param name="commandName">Full name of the command.</param>
    /// <returns>False if the command is not installed or not available, true once it was run.</returns>
    private bool ExecuteThreadsMapCommand(DTE dte, string commandName)
    {
      Command command;
      try
      {
        command = dte.Commands.Item(commandName, -1);
      }
      catch (ArgumentException) // The command is not installed
      {
        return false;
      }
      if (!command.IsAvailable)
        return false;
      dte.ExecuteCommand(commandName, _mapReportDirPath);
      dte.MainWindow.Activate();
      return true;
    }
  }
}
