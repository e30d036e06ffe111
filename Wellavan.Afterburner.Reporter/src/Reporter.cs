using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Win32;

#pragma warning disable 1591

namespace Wellavan.Afterburner.Reporter
{
  using Common;
  using Runtime.Features;
  using Runtime.Features.DeadlockPrediction;
  using Runtime.Features.ThreadsMap;

  /// <summary>
  /// Afterburner.Reporter tool takes Afterburner feature report data files as input and converts them into
  /// report text files suitable for human consumption. <br/>
  /// 
  /// The tool is intended to be compatible only with the version of feature binaries with which it has been
  /// built and shipped and is not compatiable with other versions of Wellavan Afterburner.Runtime.dll assembly. 
  /// A corollery to this is that the tool must be built using the same compiler and the same version of 
  /// serialization code, because serialization/deserialization functionality does not necessarily preserve
  /// backwards compatibility. For this reason the tool assembly itself should be updated as infrequently as
  /// possible. This is why even purely informational parts of the tool frequently take its functionality 
  /// from referenced assemblies.
  /// </summary> 
  partial class Reporter
  {
    /// <summary>
    /// Help message.
    /// </summary>
    private const string _helpTxt =
      "Wellavan Afterburner Reporter\r\n" +
      "Usage: REPORTER <report>+ <option>*\r\n" +
      "\r\n" +
      "Reports (at least one report type must be specified):\r\n" +
      "    /DISPOSE=<dirPath>  - Path to a directory that contains one or more dispose\r\n" +
      "                          monitoring report files with .txt extension. After the\r\n" +
      "                          tool completes, a text report file named \"<dirPath>.txt\"\r\n" +
      "                          is generated and the original directory is deleted.\r\n" +
      "    /DEADLOCK=<dirPath> - Path to a directory that contains one or more binary deadlock\r\n" +
      "                          prediction report data files with .dat extension. After the\r\n" +
      "                          tool completes, a text report file named \"<dirPath>.txt\"\r\n" +
      "                          is generated and the original directory is deleted.\r\n" +
      "    /MAP=<dirPath>      - Path to a directory that contains one or more binary\r\n" +
      "                          threads map report data files with .dat extension. After\r\n" +
      "                          the tool completes, a text report file named \"<dirPath>.txt\"\r\n" +
      "                          is generated and the original directory is deleted.\r\n" +
      "\r\n" +
      "Options:\r\n" +
      "    /WAIT=<procId>  - Optionally wait for the process with the specified process\r\n" +
      "                      id to exit before attempting to process the report data.\r\n" +
      "    /VS             - Optionally open the generated report in a running instance\r\n" +
      "                      of Visual Studio® instead of the system default text editor.\r\n" +
      "    /SILENT         - Optionally do not display the progress bar GUI.";

    #region COM imports

    /// <summary>
    /// Native code imports from the ole32.dl COM library to the managed world.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(uint reserved, out IRunningObjectTable pprot);

    /// <summary>
    /// Native code imports from the ole32.dl COM library to the managed world.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

    #endregion

    /// <summary>
    /// How often to attempt to find Visual Studio in the Running Objects Table.
    /// </summary>
    private const int VS_ACTION_MAX_TRIES_COUNT = 6;

    /// <summary>
    /// How long to sleep between attempts to search for Visual Studio in the ROT.
    /// </summary>
    private const int VS_ACTION_SLEEP_RETRY_INTERVAL_MS = 1000;

    /// <summary>
    /// A commonly used message.
    /// </summary>
    private const string NO_REPORT_GENERATED_MESSAGE = 
      "No report was generated. In order for Afterburner to generate a report the application must" + 
      "exit in an orderly fashion as opposed to being aborted.\r\n";

    /// <summary>
    /// Checks for command line arguments that denote reports or options.
    /// </summary>
    private static readonly Regex _argumentRegex =
      new Regex(@"[/-](?<Name>\w+)(=(?<Value>.+))?", RegexOptions.Multiline | RegexOptions.ECMAScript |
      RegexOptions.Compiled);

    /// <summary>
    /// An exception class signifying an attempt to run the reporter with incorrect arguments.
    /// </summary>
    private class UsageException : Exception
    {
      /// <summary>
      /// A constructor passing error message up to the base.
      /// </summary>
      /// <param name="message">Error message.</param>
      public UsageException(string message) : base(message) { }
    }

    /// <summary>
    /// Holds the path of the report text file to be opened in Visual Studio.
    /// </summary>
    private sealed partial class ReportFileContext
    {
      /// <summary>
      /// Path to the report text file.
      /// </summary>
      public string reportFilePath;
    }


    /// <summary>
    /// A helper thread that is used to provide a GUI in which feature data parsing (which can be lengthy) is 
    /// reported to the user.
    /// </summary>
    private ProgressThread _progressThread;

    /// <summary>
    /// Path to the directory containing dispose report text files.
    /// </summary>
    private string _disposeReportDirPath;

    /// <summary>
    /// Path to the directory containing deadlock detection report text files.
    /// </summary>
    private string _deadlockReportDirPath;

    /// <summary>
    /// Path to the directory containing threads map report text files.
    /// </summary>
    private string _mapReportDirPath;

    /// <summary>
    /// Path to the directory containing any report text files.
    /// </summary>
    private string _anyReportDirPath;

    /// <summary>
    /// If set, wait for the test application process to exit before starting processing.
    /// </summary>
    private int? _testAppProcessId;

    /// <summary>
    /// If set, open the generated reports in a running instance of Visual Studio.
    /// </summary>
    private bool _reportToVisualStudio;

    /// <summary>
    /// If set, do not display GUI wile processing.
    /// </summary>
    private bool _silentMode;

    /// <summary>
    /// Application domain names are deserialized here.
    /// </summary>
    private List<string> _appDomainNames;

    /// <summary>
    /// Deserialized lock states in all application domains are stored here.
    /// </summary>
    private List<ThreadSyncPrimitiveUsageTrace[]> _threadSyncPrimitiveUsageTraces;

    /// <summary>
    /// Deserialized thread event traces in all application domains are stored here.
    /// </summary>
    private List<ThreadState[]> _threadStates;

    /// <summary>
    /// The overall count of all threads across all AppDomains.
    /// </summary>
    private int _overallThreadCount;

    /// <summary>
    /// Path to the EnvDTE.dll assembly of the running instance of Visual Studio.
    /// </summary>
    private string _envDteAssemblyPath;


    /// <summary>
    /// Tool's entry point.
    /// </summary>
    /// <param name="args">Command line arguments.</param>
    [STAThread]
    public static int Main(string[] args)
    {
      Reporter instance = new Reporter();
      return instance.Execute(args);
    }

    /// <summary>
    /// The core of the tool's implementation.
    /// </summary>
    /// <param name="args">Command line arguments.</param>
    private int Execute(string[] args)
    {
      try
      {
        // Parse arguments and if the process id of the test application is specified, wait for it to exit
        // before proceeding.
        if (args.Length < 1 || args.Length > 5)
          throw new UsageException("Unexpected number of arguments");
        Process testProcess = ReadArguments(args);
        if (null != testProcess)
          testProcess.WaitForExit();
        while (null != testProcess && !testProcess.HasExited) // On Mono WaitForExit returns at once for a process that is not a child
          Thread.Sleep(100);

        if (!string.IsNullOrEmpty(_deadlockReportDirPath))
        {
          if (!Directory.Exists(_deadlockReportDirPath))
            throw new UsageException
              ("Directory specified for deadlock prediction report does not exist");

          GenerateFeatureReport(_deadlockReportDirPath, new Func<bool>(DeserializeDeadlockPredictionReportData),
            new Func<string>(ProcessDeadlockPredictionReportData), false);
        }

        if (!string.IsNullOrEmpty(_disposeReportDirPath))
        {
          if (!Directory.Exists(_disposeReportDirPath))
            throw new UsageException
              ("Directory specified for dispose monitoring report does not exist");

          GenerateDisposeMonitoringReport(false);
        }

        if (!string.IsNullOrEmpty(_mapReportDirPath))
        {
          if (!Directory.Exists(_mapReportDirPath))
            throw new UsageException("Directory specified for threads map report does not exist");

          ShowThreadsMap(false);
        }

        // Compound report
        if (!string.IsNullOrEmpty(_anyReportDirPath))
        {
          if (!Directory.Exists(_anyReportDirPath))
            throw new UsageException("Directory specified for reports does not exist");
          _deadlockReportDirPath = Path.Combine(_anyReportDirPath, "Deadlock_Prediction");
          _disposeReportDirPath = Path.Combine(_anyReportDirPath, "Dispose_Monitoring");
          _mapReportDirPath = Path.Combine(_anyReportDirPath, "Threads_Map");

          GenerateFeatureReport(_deadlockReportDirPath, new Func<bool>(DeserializeDeadlockPredictionReportData),
            new Func<string>(ProcessDeadlockPredictionReportData), true);
          GenerateDisposeMonitoringReport(true);
          ShowThreadsMap(true);
        }
        return 0;
      }
      catch (UsageException ex) // Correct CLR 2.0 usage. DO NOT CHANGE
      {
        Console.WriteLine(ex.Message);
        Console.WriteLine(_helpTxt);
      }
      catch (Exception ex) // We know what we are doing. DO NOT CHANGE
      {
        string message =
          "Wellavan Afterburner Reporter failed to generate a report.";

        // if serialization was incomplete when the application was aborted the Data
        // stream will be left in a state incompatible with deserialization
        if (ex is SerializationException)
        {
          message +=
            "\r\n\r\n" +
            "The amount of data collected by Afterburner feature(s) was too great such\r\n" +
            "that while serializing this data during the shut down sequence the test\r\n" +
            "application exceeded the time limit alloted to it by the CLR. Applying the\r\n" +
            "feature to only a subset of the desired assemblies at a time should reduce\r\n" +
            "the amount of the collected data and allow the serialization to complete.";
        }
        else
        {
          CompileTimeLogger.LogException("Reporter tool generated an exception", ex);
        }

        if (!_silentMode)
          MessageBox.Show(
            message,
            "Wellavan Afterburner Reporter", 
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
      }
      return -1;
    }

    /// <summary>
    /// Parse command line arguments.
    /// </summary>
    /// <param name="args">Command line arguments.</param>
    /// <returns>The process of the test application if its process id was supplied.</returns>
    private Process ReadArguments(string[] args)
    {
      Process testApplicationProcess = null;
      for (int i = 0; i < args.Length; ++i)
      {
        Match match = _argumentRegex.Match(args[i]);
        if (!match.Success)
          throw new UsageException("Incorrectly formatted command line argument " + args[i]);
        switch (match.Groups["Name"].Value.ToUpperInvariant())
        {
        case "DISPOSE":
          _disposeReportDirPath = match.Groups["Value"].Value;
          break;

        case "DEADLOCK":
          _deadlockReportDirPath = match.Groups["Value"].Value;
          break;

        case "MAP":
          _mapReportDirPath = match.Groups["Value"].Value;
          break;

        case "ANY":
          _anyReportDirPath = match.Groups["Value"].Value;
          break;

        case "WAIT":
          try
          {
            _testAppProcessId = Convert.ToInt32(match.Groups["Value"].Value);
          }
          catch (Exception) // Correct CLR 2.0 usage. DO NOT CHANGE
          {
            throw new UsageException("Incorrectly formatted value of -WAIT argument" + match.Value);
          }
          try
          {
            testApplicationProcess = Process.GetProcessById(_testAppProcessId.Value);
          }
          catch (ArgumentException) // Correct CLR 2.0 usage. DO NOT CHANGE
          {
          }
          break;

        case "VS":
          _reportToVisualStudio = true;
          break;

        case "SILENT":
          _silentMode = true;
          break;
        }
      }
      if (string.IsNullOrEmpty(_disposeReportDirPath) && 
        string.IsNullOrEmpty(_deadlockReportDirPath) &&
        string.IsNullOrEmpty(_mapReportDirPath) &&
        string.IsNullOrEmpty(_anyReportDirPath))
        throw new UsageException("At least one report must be specified");

      return testApplicationProcess;
    }

    /// <summary>
    /// Format one or more dispose monitoring reports into a single text.
    /// </summary>
    /// <param name="skipIfNone">
    /// If directory does not exist yet or contains no report, to not throw.
    /// </param>
    private void GenerateDisposeMonitoringReport(bool skipIfNone)
    {
      if (skipIfNone && !Directory.Exists(_disposeReportDirPath))
        return;
      string [] files = Directory.GetFiles(_disposeReportDirPath, "*.txt");
      if (skipIfNone && files.Length == 0)
        return;
      using (StreamWriter writer = new StreamWriter(_disposeReportDirPath + ".txt", false))
      {
        if (files.Length == 0)
        {
          writer.Write(NO_REPORT_GENERATED_MESSAGE);
        }
        else
        {
          foreach (string fileName in files)
          {
            using (StreamReader reader = new StreamReader(fileName))
            {
              string content = reader.ReadToEnd();
              int lineEnd = content.IndexOf(Environment.NewLine);
              string appDomainName = content.Substring(0, lineEnd);
              string report = content.Substring(lineEnd + Environment.NewLine.Length);

              writer.Write("------ Afterburner Dispose Monitoring feature report for AppDomain=" + 
                appDomainName + " start ------\r\n");
              if (report.Length > 0)
              {
                writer.Write(report);
              }
              else
              {
                writer.Write("No undisposed disposable objects were encountered\r\n");
              }
              writer.Write("------ Afterburner Dispose Monitoring feature report for AppDomain=" + 
                appDomainName + " end ------\r\n\r\n\r\n");
            }
          }
        }
      }
      Directory.Delete(_disposeReportDirPath, true);
      ShowReportTextFile(_disposeReportDirPath + ".txt");
    }

    /// <summary>
    /// A general method to format any feature report.
    /// </summary>
    /// <param name="dirPath">Root directory for report files.</param>
    /// <param name="deserializeFeatureReportData">A feature specific method.</param>
    /// <param name="processFeatureReportData">A feature specific method.</param>
    /// <param name="skipIfNone">
    /// If directory does not exist yet or contains no report, to not throw.
    /// </param>
    private void GenerateFeatureReport(string dirPath, Func<bool> deserializeFeatureReportData,
      Func<string> processFeatureReportData, bool skipIfNone)
    {
      try
      {
        if (!_silentMode)
        {
          _progressThread = new ProgressThread();
          _progressThread.Start();
        }
        string report;
        if (deserializeFeatureReportData())
        {
          report = processFeatureReportData();
        }
        else
        {
          if (skipIfNone)
            return;
          report = NO_REPORT_GENERATED_MESSAGE;
        }
        using (StreamWriter writer = new StreamWriter(dirPath + ".txt", false))
        {
          writer.Write(report);
        }
        Directory.Delete(dirPath, true);
        ShowReportTextFile(dirPath + ".txt");
      }
      finally
      {
        if (null != _progressThread)
        {
          _progressThread.Stop();
          _progressThread = null;
        }
      }
    }

    /// <summary>
    /// Reads a collection of deadlock prediction report files. Builds a bi-dimentional array of lock states per
    /// application domain and per thread.
    /// </summary>
    /// <returns>False if files could not be found or read, true otherwise.</returns>
    private bool DeserializeDeadlockPredictionReportData()
    {
      if (!Directory.Exists(_deadlockReportDirPath))
        return false;
      string [] files = Directory.GetFiles(_deadlockReportDirPath, "*.dat");
      if (files.Length == 0)
        return false;

      _appDomainNames = new List<string>(files.Length);
      _threadSyncPrimitiveUsageTraces = new List<ThreadSyncPrimitiveUsageTrace[]>(files.Length);
      _overallThreadCount = 0;

      BinaryFormatter formatter = new BinaryFormatter();
      for (int appDomainIndex = 0; appDomainIndex < files.Length; ++appDomainIndex)
      {
        using (FileStream file = new FileStream(files[appDomainIndex],
          FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          _appDomainNames.Add((string) formatter.Deserialize(file));
          _threadSyncPrimitiveUsageTraces.Add
            ((ThreadSyncPrimitiveUsageTrace []) formatter.Deserialize(file));
        }
        _overallThreadCount += 
          _threadSyncPrimitiveUsageTraces[_threadSyncPrimitiveUsageTraces.Count - 1].Length;
      }
      return true;
    }

    /// <summary>
    /// Takes the collections of all deadlock detector events of all app domains created by Deserialize and 
    /// formats them into into a text report for all app domains.
    /// </summary>
    /// <returns>The text of the report.</returns>
    private string ProcessDeadlockPredictionReportData()
    {
      StringBuilder report = new StringBuilder(4096);
      int overallThreadIndex = 0;
      for (int appDomainIndex = 0; appDomainIndex < _appDomainNames.Count; ++appDomainIndex)
      {
        report.Append("------ Afterburner Deadlock Prediction feature report for AppDomain=" +
          _appDomainNames[appDomainIndex] + " start ------\r\n");
        bool conflictsFound = false;

        for (int threadIndex = 0; threadIndex < _threadSyncPrimitiveUsageTraces[appDomainIndex].Length;
          ++threadIndex)
        {
          // Report the progress to the user, cooperatively check if need to cancel
          if (!_silentMode)
          {
            if (null != _progressThread)
            {
              _progressThread.Update(_appDomainNames[appDomainIndex], threadIndex, 
                _threadSyncPrimitiveUsageTraces[appDomainIndex].Length, overallThreadIndex,
                _overallThreadCount);
            }
          }

          conflictsFound |= 
            _threadSyncPrimitiveUsageTraces[appDomainIndex][threadIndex].Compare(_threadSyncPrimitiveUsageTraces[appDomainIndex], 
              threadIndex + 1, report);
          ++overallThreadIndex;
        }
        if (!conflictsFound)
          report.Append("No conflicts in lock acquisition ordering were found\r\n");
        report.Append("------ Afterburner Deadlock Prediction feature report for AppDomain=" +
          _appDomainNames[appDomainIndex] + " end ------\r\n\r\n\r\n");
      }
      return report.ToString();
    }

    /// <summary>
    /// Reads a collection of threads map report files. Builds a bi-dimentional array of thread states per
    /// application domain and per thread.
    /// </summary>
    /// <returns>False if files could not be found or read, true otherwise.</returns>
    private bool DeserializeThreadsMapReportData()
    {
      string[] files = Directory.GetFiles(_mapReportDirPath, "*.dat");
      if (files.Length == 0)
        return false;

      _appDomainNames = new List<string>(files.Length);
      _threadStates = new List<ThreadState[]>(files.Length);
      _overallThreadCount = 0;

      BinaryFormatter formatter = new BinaryFormatter();
      for (int appDomainIndex = 0; appDomainIndex < files.Length; ++appDomainIndex)
      {
        using (FileStream file = new FileStream(files[appDomainIndex],
          FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          _appDomainNames.Add((string)formatter.Deserialize(file));
          _threadStates.Add((ThreadState[])formatter.Deserialize(file));
        }
        _overallThreadCount +=
          _threadStates[_threadStates.Count - 1].Length;
      }
      return true;
    }

    /// <summary>
    /// Takes the collections of all thread states of all app domains created by Deserialize and 
    /// formats them into into a text report for all app domains.
    /// </summary>
    /// <returns>The text of the report.</returns>
    private string ProcessThreadsMapReportData()
    {
      StringBuilder report = new StringBuilder(4096);
      int overallThreadIndex = 0;
      for (int appDomainIndex = 0; appDomainIndex < _appDomainNames.Count; ++appDomainIndex)
      {
        report.Append("------ Afterburner Deadlock Prediction feature report for AppDomain=" +
          _appDomainNames[appDomainIndex] + " start ------\r\n");

        for (int threadIndex = 0; threadIndex < _threadStates[appDomainIndex].Length; ++threadIndex)
        {
          // Report the progress to the user, cooperatively check if need to cancel
          if (!_silentMode)
          {
            if (null != _progressThread)
            {
              _progressThread.Update(_appDomainNames[appDomainIndex], threadIndex,
                _threadStates[appDomainIndex].Length, overallThreadIndex,
                _overallThreadCount);
            }
          }

          report.Append(_threadStates[appDomainIndex][threadIndex].ToString());
          report.Append("\r\n");
          ++overallThreadIndex;
        }

        report.Append("------ Afterburner Deadlock Prediction feature report for AppDomain=" +
          _appDomainNames[appDomainIndex] + " end ------\r\n\r\n\r\n");
      }
      return report.ToString();
    }

    /// <summary>
    /// Opens a generated report text file in Visual Studio if requested and possible, otherwise in the
    /// system default text editor.
    /// </summary>
    /// <param name="reportFilePath">Path to the report text file.</param>
    private void ShowReportTextFile(string reportFilePath)
    {
      ReportFileContext context = new ReportFileContext();
      context.reportFilePath = reportFilePath;
      if (_reportToVisualStudio && RunVisualStudioAction(new System.Func<object, bool>(context.OpenReportFile)))
        return;

      ProcessStartInfo startInfo = new ProcessStartInfo();
      startInfo.FileName = "\"" + context.reportFilePath + "\"";
      startInfo.UseShellExecute = true;
      if (Environment.OSVersion.Platform == PlatformID.Unix) // Mono cannot shell-execute a document: the desktop opener does
        startInfo = new ProcessStartInfo("xdg-open", startInfo.FileName);
      if (null == Process.Start(startInfo))
        throw new Exception("Failure starting text editor");
    }

    /// <summary>
    /// Opens the threads map report in Visual Studio.
    /// </summary>
    /// <param name="skipIfNone">
    /// If directory does not exist yet or contains no report, to not throw.
    /// </param>
    private void ShowThreadsMap(bool skipIfNone)
    {
      if (skipIfNone)
      {
        if (!Directory.Exists(_mapReportDirPath))
          return;
        string[] files = Directory.GetFiles(_mapReportDirPath, "*.dat");
        if (files.Length == 0)
          return;
      }

      if (_reportToVisualStudio)
      {
        if (RunVisualStudioAction(new System.Func<object, bool>(ThreadsMapPrimaryAction)))
          return;
        if (RunVisualStudioAction(new System.Func<object, bool>(ThreadsMapSecondaryAction)))
          return;
      }

      if (!_silentMode)
        MessageBox.Show(
          "Failed to open Threads Map report in Visual Studio:\r\n" + _mapReportDirPath,
          "Wellavan Afterburner Reporter",
          MessageBoxButtons.OK,
          MessageBoxIcon.Error);
    }

    /// <summary>
    /// Attempts to find Visual Studio and invoke an action on it. Retries up tp VS_ACTION_MAX_TRIES_COUNT
    /// times every VS_ACTION_SLEEP_RETRY_INTERVAL_MS milliseconds and gives up otherwise.
    /// </summary>
    /// <param name="action">Action to invake on the Visual Studio instance.</param>
    /// <returns>Whether the action was performed or not.</returns>
    private bool RunVisualStudioAction(System.Func<object, bool> action)
    {
      IRunningObjectTable runningObjectTable;
      if (Environment.OSVersion.Platform == PlatformID.Unix) // Mono has no running-object table (ole32): no Visual Studio in it
        return false;
      int result = GetRunningObjectTable(0, out runningObjectTable);
      if (result != 0 || null == runningObjectTable)
        throw new Exception("Cannot obtain ROT");

      for (int count = 0; count < VS_ACTION_MAX_TRIES_COUNT; ++count)
      {
        try
        {
          int vsProcessId = -1;
          // If the value is not in the registry or is invalid we will simply use the first VS instance
          // enumerated in the ROT as the best guess
          try
          {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Wellavan\Afterburner");
            vsProcessId = (int) key.GetValue("VSProcessId", -1);
            key.Close();
          }
          catch (Exception ex) // We know what we are doing. DO NOT CHANGE
          {
            CompileTimeLogger.LogException("Unable to get VS process Id from registry", ex);
          }

          IEnumMoniker iterator;
          runningObjectTable.EnumRunning(out iterator);
          if (null == iterator)
            throw new Exception("Cannot obtain ROT enumerator");

          IBindCtx context;
          result = CreateBindCtx(0, out context);
          if (result != 0 || null == context)
            throw new Exception("Cannot create binding context");
          iterator.Reset();
          IMoniker[] names = { null };
          IntPtr fetched = new IntPtr(0);

          IMoniker expectedMoniker = null;
          int expectedProcessId = -1;
          IMoniker fallbackMoniker = null;
          int fallbackProcessId = -1;

          while (0 == iterator.Next(1, names, fetched))
          {
            string current;
            names[0].GetDisplayName(context, null, out current);
            if (current.Contains("!VisualStudio.DTE."))
            {
              fallbackMoniker = names[0];
              fallbackProcessId = getProcessId(current);
              if (current.EndsWith(vsProcessId.ToString()))
              {
                expectedMoniker = names[0];
                expectedProcessId = vsProcessId;
                break;
              }
            }
          }

          // If the proper instance was not found, take the first instance encountered, even if suboptimal
          if (null == expectedMoniker)
          {
            expectedMoniker = fallbackMoniker;
            expectedProcessId = fallbackProcessId;
          }

          // If an instance has been enumerated, take the current running instance of that
          if (null != expectedMoniker)
          {
            object value;
            bool actionExecuted;
            result = runningObjectTable.GetObject(expectedMoniker, out value);
            if (result != 0 || value == null)
              throw new Exception("Cannot retrieve Visual Studio object");

            _envDteAssemblyPath = GetEnvDteAssemblyPath(expectedProcessId);
            try
            {
              if (null != _envDteAssemblyPath)
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
              actionExecuted = action(value);
            }
            finally
            {
              if (null != _envDteAssemblyPath)
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            }
            return actionExecuted;
          } 
          else
          {
            CompileTimeLogger.LogException("Visual Studio was not found in ROT", null);
            return false;
          }
        }
        catch (Exception ex) // We know what we are doing. DO NOT CHANGE
        {
          if (count == VS_ACTION_MAX_TRIES_COUNT - 1)
          {
            CompileTimeLogger.LogException("Reporter tool was unable to execute an action " +
              "in Visual Studio (count " + count + ").", ex);
          }
          else
          {
            Thread.Sleep(VS_ACTION_SLEEP_RETRY_INTERVAL_MS);
          }
        }
      }
      return false;
    }

    private int getProcessId(string displayName)
    {
      int indexOfLastColon = displayName.LastIndexOf(':');
      if (indexOfLastColon >= 0 && indexOfLastColon < displayName.Length - 1)
      {
        string processIdString = displayName.Substring(indexOfLastColon + 1);
        int processId;
        if (int.TryParse(processIdString, out processId))
          return processId;
      }
      return -1;
    }

    /// <summary>
    /// Attempts to locate the assembly containing the COM interface to the currently running
    /// instance of Visual Studio, because the GAC may be out of sync with the installed version. Do this
    /// by starting at the process id of the running instance of Visual Studio and going one level up to
    /// the enclosing directory and locating the EnvDTE.dll file in that directory by convention.
    /// </summary>
    /// <param name="vsProcessId">The process id of the currently running instance of Visual Studio.</param>
    /// <returns>The path to the assembly or null if not found.</returns>
    private string GetEnvDteAssemblyPath(int vsProcessId)
    {
      try
      {
        Process vsProcess = Process.GetProcessById(vsProcessId);
        string vsProcessPath = vsProcess.MainModule.FileName;
        string envDteAssemblyPath = 
          Path.Combine(Path.Combine(Path.GetDirectoryName(vsProcessPath), "PublicAssemblies"), 
            "EnvDTE.dll");
        if (File.Exists(envDteAssemblyPath))
          return envDteAssemblyPath;
      }
      catch (Exception ex) // We know what we are doing. DO NOT CHANGE
      {
        CompileTimeLogger.LogException("Failure examining VS process id " + vsProcessId, ex);
      }
      return null;
    }

    /// <summary>
    /// Callback invoked to notify the application that an early bound assembly reference had failed to resolve.
    /// Attempt to load the EnvDTE.dll assembly from a location computed earlier.
    /// </summary>
    /// <param name="sender">Required by the interface.</param>
    /// <param name="args">Required by the interface.</param>
    /// <returns>A .NET assembly object, or null.</returns>
    private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      if (args.Name.Contains("EnvDTE"))
      {
        try
        {
          return System.Reflection.Assembly.LoadFrom(_envDteAssemblyPath);
        }
        catch (Exception ex) // We know what we are doing. DO NOT CHANGE
        {
          CompileTimeLogger.LogException("Failure loading " + _envDteAssemblyPath, ex);
        }
      }
      return null;
    }
  }
}
