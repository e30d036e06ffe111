/*
 * Runs the IL disassembler, IL assembler and GAC utility as child processes. Each public method
 * builds a command line and hands it to RunUtil, which finds the tool folder, runs the tool under
 * a timeout and turns failures into exceptions. Tool folders come from the registry and the
 * WindowsSdkDir environment variable; they are looked up on first use and kept in static fields
 * shared by all callers under a lock. ilasm comes from the framework folder chosen by the target
 * framework value, while ildasm and gacutil come from the SDK tools folder. Messages for the user
 * go to the caller's IUserOutput.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Wellavan.Afterburner.Reassembler
{
    public static class FrameworkUtilFacade
    {
        public static void DisassembleAssembly(string inputAssemblyFilePath, string outputILFilePath, IUserOutput userOutput)
        {
            RunUtil(Util.ildasm, DEFAULT_TARGET_FRAMEWORK,
                "/nobar /linenum /out=\"" + StripQuotes(outputILFilePath) + "\" \"" + StripQuotes(inputAssemblyFilePath) + "\"",
                "Failed to disassemble " + inputAssemblyFilePath, userOutput);
        }

        public static void AssembleAssembly(string inputILFilePath, string resourceFilePath, string outputAssemblyFilePath,
            string outputType, long targetFramework, bool inheritFromObject, bool optimize, long baseAddress,
            long fileAllignment, PlatformTarget platformTarget, DebugInfo debugInfo, IUserOutput userOutput)
        {
            // Options stay off unless asked for: a -1 base address or alignment omits the flag,
            // AnyCPU and x86 add no platform flag, and DebugInfo.none adds no debug flag.
            string arguments = string.Empty;
            if (!inheritFromObject)
            {
                arguments += " /noautoinherit";
            }
            if (baseAddress != DEFAULT_BASE_ADDRESS)
            {
                arguments += " /base=" + baseAddress;
            }
            if (fileAllignment != DEFAULT_FILE_ALLIGNMENT)
            {
                arguments += " /alignment=" + fileAllignment;
            }
            switch (platformTarget)
            {
                case PlatformTarget.Itanium:
                    arguments += " /pe64 /itanium";
                    break;
                case PlatformTarget.x64:
                    arguments += " /pe64 /x64";
                    break;
            }
            bool hasDebugInfo = false;
            switch (debugInfo)
            {
                case DebugInfo.full:
                    // Full debug info becomes /debug=opt when optimize is set and plain /debug
                    // otherwise.
                    if (optimize)
                    {
                        arguments += " /debug=opt";
                    }
                    else
                    {
                        arguments += " /debug";
                    }
                    hasDebugInfo = true;
                    break;
                case DebugInfo.pdbonly:
                    arguments += " /pdb";
                    hasDebugInfo = true;
                    break;
            }
            // When debug info is requested, a .pdb already beside the output is deleted first, so
            // no .pdb from an earlier build remains next to the new assembly.
            if (hasDebugInfo)
            {
                string pdbFilePath = Path.ChangeExtension(outputAssemblyFilePath, ".pdb");
                if (File.Exists(pdbFilePath))
                {
                    File.Delete(pdbFilePath);
                }
            }
            // outputType is used directly as a switch name. Paths are wrapped in quotes after any
            // quotes inside them are removed.
            arguments += " /quiet /optimize /" + outputType + " /output=\"" + StripQuotes(outputAssemblyFilePath) + "\" \"" + StripQuotes(inputILFilePath) + "\"";
            if (resourceFilePath != null)
            {
                arguments += " /resource=\"" + StripQuotes(resourceFilePath) + "\"";
            }
            try
            {
                // The old output is removed before running, so a failed run leaves no earlier
                // assembly at that path.
                if (File.Exists(outputAssemblyFilePath))
                {
                    File.Delete(outputAssemblyFilePath);
                }
                RunUtil(Util.ilasm, targetFramework, arguments, "Failed to assemble " + inputILFilePath, userOutput);
            }
            catch (Exception ex)
            {
                // RunUtil's messages for a timeout and for a non-zero exit both begin with
                // errorMessage, so either one becomes a ReassemblerException naming the IL file.
                // Other failures, such as an unsupported target framework, are rethrown as they
                // are.
                if (ex.Message.StartsWith("Failed to assemble "))
                {
                    throw new ReassemblerException(ex.Message, inputILFilePath);
                }
                throw;
            }
        }

        public static void InstallAssembly(string assemblyPath, IUserOutput userOutput)
        {
            RunUtil(Util.gacutil, DEFAULT_TARGET_FRAMEWORK, "/i \"" + StripQuotes(assemblyPath) + "\"",
                "Failed to install " + assemblyPath + " into GAC", userOutput);
        }

        public static void UninstallAssembly(string assemblyName, IUserOutput userOutput)
        {
            RunUtil(Util.gacutil, DEFAULT_TARGET_FRAMEWORK, "/u \"" + StripQuotes(assemblyName) + "\"",
                "Failed to uninstall " + assemblyName + " from GAC", userOutput);
        }

        public static bool IsAssemblyInstalled(string assemblyName, IUserOutput userOutput)
        {
            ArrayList installedAssemblies = ListInstaledAssemblies(assemblyName, userOutput);
            // True when gacutil lists at least one assembly for the name.
            return installedAssemblies.Count > 0;
        }

        public static ArrayList ListInstaledAssemblies(string assemblyName, IUserOutput userOutput)
        {
            string output = RunUtil(Util.gacutil, DEFAULT_TARGET_FRAMEWORK, "/nologo /l \"" + StripQuotes(assemblyName) + "\"",
                "Failed to lookup " + assemblyName + " in GAC", userOutput);
            // The listing must end with a colon line, then zero or more lines of two spaces plus a
            // name beginning with assemblyName, a blank line and a final "text = digits" line.
            // Each listed line becomes one capture of InstalledAssembly. With no entries there are
            // no captures and the list is empty.
            Regex regex = new Regex(":\\r\\n(  (?<InstalledAssembly>" + assemblyName + "[^\\r\\n]*)\\r\\n)*\\r\\n[^=]* = \\d+\\r\\n$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match match = regex.Match(output);
            if (!match.Success)
            {
                throw new Exception("Unable to process gacutil output while listing " + assemblyName);
            }
            ArrayList installedAssemblies = new ArrayList(match.Groups["InstalledAssembly"].Captures.Count);
            foreach (Capture capture in match.Groups["InstalledAssembly"].Captures)
            {
                installedAssemblies.Add(capture.Value);
            }
            return installedAssemblies;
        }

        private static string StripQuotes(string value)
        {
            // Double quotes are removed so a value cannot close the quotes placed around it on a
            // command line; null stays null.
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        private static string RunUtil(Util util, long targetFramework, string arguments, string errorMessage, IUserOutput userOutput)
        {
            // ildasm and gacutil ignore targetFramework. ilasm accepts only the DOTNET constants,
            // and 2.0, 3.0 and 3.5 all use the 2.0 framework folder.
            SetupUtilPaths(userOutput);
            string utilPath;
            switch (util)
            {
                case Util.ildasm:
                    utilPath = _defaultSdkPath;
                    break;
                case Util.ilasm:
                    if (targetFramework == DOTNET20 || targetFramework == DOTNET30 || targetFramework == DOTNET35)
                    {
                        utilPath = _framework20Path;
                    }
                    else if (targetFramework == DOTNET40 || targetFramework == DOTNET45)
                    {
                        utilPath = _framework40Path;
                    }
                    else
                    {
                        throw new Exception("Unsupported target .NET Framework (2) " + targetFramework);
                    }
                    break;
                case Util.gacutil:
                    utilPath = _defaultSdkPath;
                    break;
                default:
                    throw new Exception("Unknown util " + util);
            }
            string utilName = util.ToString();
            utilPath = Path.Combine(utilPath, utilName + ".exe");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "\"" + utilPath + "\"";
            startInfo.Arguments = arguments;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.ErrorDialog = false;
            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    userOutput.WriteLine("Failed to start " + utilName + ". Is " + utilPath + " file missing or corrupted?");
                    throw new Exception("Failed to start " + utilPath);
                }
                string output = null;
                string error = null;
                // Both streams are drained on background threads while the process runs, because a
                // tool that fills an unread pipe blocks and never exits.
                Thread outputReader = new Thread(delegate() { output = process.StandardOutput.ReadToEnd(); });
                Thread errorReader = new Thread(delegate() { error = process.StandardError.ReadToEnd(); });
                outputReader.IsBackground = true;
                errorReader.IsBackground = true;
                outputReader.Start();
                errorReader.Start();
                // Polls every 100 ms. After DEFAULT_TIMEOUT_MS (60 s) the tool is killed and the
                // failure reported. When Reassembler.Cancel is set the tool is killed and
                // ThreadInterruptedException thrown, with no message to the user.
                DateTime timeout = DateTime.Now.AddMilliseconds(DEFAULT_TIMEOUT_MS);
                while (!process.HasExited)
                {
                    if (DateTime.Now >= timeout)
                    {
                        process.Kill();
                        userOutput.WriteLine(errorMessage);
                        throw new Exception(errorMessage + " because of a timeout in the tool.");
                    }
                    if (Reassembler.Cancel)
                    {
                        process.Kill();
                        throw new ThreadInterruptedException();
                    }
                    Thread.Sleep(100);
                }
                // Joining the readers makes sure both strings hold the tool's full output before
                // they are used.
                outputReader.Join();
                errorReader.Join();
                if (process.ExitCode != 0)
                {
                    userOutput.WriteLine(errorMessage);
                    // The exception text carries the tool's error stream followed by its standard
                    // output.
                    throw new Exception(errorMessage + " with error(s)\r\n" + error + output);
                }
                return output;
            }
        }

        private static void SetupUtilPaths(IUserOutput userOutput)
        {
            // The lock lets only one thread do the lookup; once _defaultSdkPath is set, later
            // calls return at once.
            lock (_lockObj)
            {
                if (!string.IsNullOrEmpty(_defaultSdkPath))
                {
                    return;
                }
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework");
                if (key == null)
                {
                    userOutput.WriteLine("Missing registry key \\HKLM\\SOFTWARE\\Microsoft\\.NETFramework. Is .NET framework properly installed?");
                    throw new Exception("Missing registry key \\HKLM\\SOFTWARE\\Microsoft\\.NETFramework.");
                }
                // Each framework folder is InstallRoot plus a fixed version folder name.
                string installRoot = (string)key.GetValue("InstallRoot");
                _framework20Path = Path.Combine(installRoot, "v2.0.50727");
                _framework30Path = Path.Combine(installRoot, "v3.0");
                _framework35Path = Path.Combine(installRoot, "v3.5");
                _framework40Path = Path.Combine(installRoot, "v4.0.30319");
                // The SDK root starts as sdkInstallRootv2.0 from the registry. It is replaced by
                // WindowsSdkDir when that variable is set, or else by the InstallationFolder of
                // the first of v8.0A, v7.0A and v6.0A found under the Windows SDKs key. When none
                // is found, the registry value stays.
                _defaultSdkPath = (string)key.GetValue("sdkInstallRootv2.0");
                key.Close();
                if (Environment.GetEnvironmentVariable("WindowsSdkDir") != null)
                {
                    _defaultSdkPath = Environment.GetEnvironmentVariable("WindowsSdkDir");
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows");
                    if (key != null)
                    {
                        foreach (string sdkVersion in sdkVersions)
                        {
                            RegistryKey versionKey = key.OpenSubKey(sdkVersion);
                            if (versionKey != null)
                            {
                                _defaultSdkPath = (string)versionKey.GetValue("InstallationFolder");
                                versionKey.Close();
                                break;
                            }
                        }
                        key.Close();
                    }
                }
                // The tools folder is bin\NETFX 4.0 Tools under the SDK root when it exists, and
                // bin itself otherwise; with neither, the user is told and an exception is thrown.
                if (_defaultSdkPath != null)
                {
                    string sdkPath = _defaultSdkPath;
                    _defaultSdkPath = Path.Combine(Path.Combine(sdkPath, "bin"), "NETFX 4.0 Tools");
                    if (Directory.Exists(_defaultSdkPath))
                    {
                        return;
                    }
                    _defaultSdkPath = Path.Combine(sdkPath, "bin");
                    if (Directory.Exists(_defaultSdkPath))
                    {
                        return;
                    }
                }
                userOutput.WriteLine("Cannot find Microsoft SDK tools folder. Is .NET framework properly installed?");
                throw new Exception("Cannot find Microsoft SDK tools folder.");
            }
        }

        public enum DebugInfo
        {
            none = 0,
            full = 1,
            pdbonly = 2,
        }

        public enum PlatformTarget
        {
            AnyCPU = 0,
            x86 = 1,
            x64 = 2,
            Itanium = 3,
        }

        private enum Util
        {
            ildasm = 0,
            ilasm = 1,
            gacutil = 2,
        }

        /// <summary>
        /// A value of -1 means "not set": no /base or /alignment flag is added.
        /// </summary>
        public const long DEFAULT_TARGET_FRAMEWORK = -1L;
        public const long DEFAULT_BASE_ADDRESS = -1L;
        public const long DEFAULT_FILE_ALLIGNMENT = -1L;
        /// <summary>
        /// The only target framework values RunUtil accepts for ilasm.
        /// </summary>
        public const long DOTNET20 = 131072L;
        public const long DOTNET30 = 196608L;
        public const long DOTNET35 = 196613L;
        public const long DOTNET40 = 262144L;
        public const long DOTNET45 = 262149L;
        /// <summary>
        /// Time limit for one tool run before it is killed.
        /// </summary>
        private const long DEFAULT_TIMEOUT_MS = 60000L;

        private static string _framework20Path;
        private static string _framework30Path;
        private static string _framework35Path;
        private static string _framework40Path;
        private static string _defaultSdkPath;
        /// <summary>
        /// Checked in this order; the first one present supplies the SDK root.
        /// </summary>
        private static string[] sdkVersions = new string[] { "v8.0A", "v7.0A", "v6.0A" };
        private static readonly object _lockObj = new object();
    }
}
