/*
 * Wraps the command-line tools ildasm, ilasm and gacutil. Each public operation builds an argument
 * string and passes it to RunUtil, which picks the tool's folder and hands off to runProcess. Tool
 * folders are found once, under a lock, from the .NET registry key and a search through the
 * NETFXSDK and Windows SDK registry keys; they are then kept in static fields shared by all calls.
 * runProcess runs the tool hidden, polls for exit, a 60 second timeout and CancelState.Cancel, and
 * turns a nonzero exit code into an exception that carries the tool's output.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.Win32;

namespace Wellavan.Afterburner.Common
{
	public static class FrameworkUtilFacade
	{
		public enum DebugInfo { none, full, pdbonly, portable, embedded }
		public enum PlatformTarget { AnyCPU, x86, x64, Itanium }

		/// <summary>
		/// -1 means "not given". For base address and alignment, the matching switch is left out.
		/// As a target framework it suits only ildasm and gacutil, because RunUtil throws for it
		/// with ilasm.
		/// </summary>
		public const long DEFAULT_TARGET_FRAMEWORK = -1;
		public const long DEFAULT_BASE_ADDRESS = -1;
		public const long DEFAULT_FILE_ALLIGNMENT = -1;

		// from qualified assembly name (<assembly-name>, [Version=<TargetVersion>,] Culture=<Culture>, PublicKeyToken={<PublicKeyToken> or null})
		// TargetVersion: 
		//	2.0 (.NET 2,3,3.5)
		//	4.0.0.0 (.NET 4)
		//	4.X.0.0 (.NET 4,5)
		public const long DOTNET20 = 131072;
		public const long DOTNET30 = 196608;
		public const long DOTNET35 = 196613;
		public const long DOTNET40 = 262144;
		public const long DOTNET403 = 262912;
		public const long DOTNET45 = 262149;
		public const long DOTNET451 = 262405;
		public const long DOTNET452 = 262661;
		public const long DOTNET46 = 262150;
		public const long DOTNET461 = 262406;
		public const long DOTNET462 = 262662;
		public const long DOTNET47 = 262151;
		public const long DOTNET471 = 262407;
		public const long DOTNET472 = 262663;
		public const long DOTNET48 = 262152;

		private const long DEFAULT_TIMEOUT_MS = 60000;

		enum Util { ildasm, ilasm, gacutil }

		/// <summary>
		/// Tried in array order and the first version with a registry subkey wins, so newer SDKs
		/// are preferred.
		/// </summary>
		static string[] windowsSdkVersions = new string[] { "v10.0A", "v8.1A", "v8.0A", "v7.1A", "v7.0A", "v6.0A" };

		//NOTE: Searching from the latest to the oldest version we may end up using a different version of the NetFxSDK than what comes with the .NET Framework/.NET Tooling that is used to build
		static string[] netfxSdkVersions = new string[] { "4.8", "4.7.2", "4.7.1", "4.7", "4.6.2", "4.6.1", "4.6", "4.5.2", "4.5.1", "4.5", "4.0", "3.5", "3.0", "2.0" };

		static string _framework20Path;
		static string _framework40Path;
		/// <summary>
		/// Filled by SetupUtilPaths. This field being non-empty is what marks the setup as done.
		/// </summary>
		static string _windowsSdkToolsPath;

		static readonly object _lockObj = new object();

		#region PUBLIC INTERFACE

		public static void DisassembleAssembly(
			string inputAssemblyFilePath,
			string outputILFilePath,
			IUserOutput userOutput)
		{
			// Example: a.dll disassembled to a.il gives /nobar /linenum /out="a.il" "a.dll".
			string arguments = "/nobar /linenum" +
				" /out=\"" + outputILFilePath + "\"" +
				" \"" + inputAssemblyFilePath + "\"";

			RunUtil(Util.ildasm, DEFAULT_TARGET_FRAMEWORK, arguments,
				"Failed to disassemble " + inputAssemblyFilePath, userOutput);
		}

		public static void AssembleAssembly(
			string inputILFilePath,
			string resourceFilePath,
			string outputAssemblyFilePath,
			string outputType,
			long targetFramework,
			bool inheritFromObject,
			bool optimize,
			long baseAddress,
			long fileAllignment,
			PlatformTarget platformTarget,
			DebugInfo debugInfo,
			string keyFile,
			string keyContainer,
			IUserOutput userOutput)
		{
			// Switches are appended with a leading space each. Example: inheritFromObject false
			// and baseAddress 0x400000 start the string as " /noautoinherit /base=4194304".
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

			// Only x64 and Itanium add switches; AnyCPU and x86 leave the PE format to ilasm's
			// default.
			switch (platformTarget)
			{
				case PlatformTarget.x64:
					arguments += " /pe64 /x64";
					break;
				case PlatformTarget.Itanium:
					arguments += " /pe64 /itanium";
					break;
				default:
					break;
			}

			bool debugInfoUsed = false;
			// full, portable and embedded all map to /debug, or to /debug=opt when optimize is
			// set; pdbonly maps to /pdb; none adds nothing.
			switch (debugInfo)
			{
				case DebugInfo.full:
				case DebugInfo.portable:
				case DebugInfo.embedded:
					if (optimize)
					{
						arguments += " /debug=opt";
					}
					else
					{
						arguments += " /debug";
					}
					debugInfoUsed = true;
					break;
				case DebugInfo.pdbonly:
					arguments += " /pdb";
					debugInfoUsed = true;
					break;
			}

			// when /debug or /pdb is used
			// try to delete old .pdb debug file corresponding to the assembly
			if (debugInfoUsed)
			{
				// Example: out\a.dll gives out\a.pdb. Removing it means that after a failed run,
				// no pdb from an earlier build is left there.
				string outputPdbFilePath = Path.ChangeExtension(outputAssemblyFilePath, ".pdb");
				if (File.Exists(outputPdbFilePath))
				{
					File.Delete(outputPdbFilePath);
				}
			}

			arguments = arguments
				+ " /quiet /optimize"
				+ " /" + outputType
				+ " /output=\"" + outputAssemblyFilePath + "\" \"" + inputILFilePath + "\"";

			if (resourceFilePath != null)
			{
				arguments += " /resource=\"" + resourceFilePath + "\"";
			}

			// A key container takes precedence over a key file and is passed as /key=@name.
			if (keyContainer != null)
			{
				arguments += " /key=\"@" + keyContainer + "\"";
			}
			else if (keyFile != null)
			{
				arguments += " /key=\"" + keyFile + "\"";
			}

			try
			{
				// Removing the old assembly first means a failed run leaves no earlier build at
				// the output path.
				if (File.Exists(outputAssemblyFilePath))
				{
					File.Delete(outputAssemblyFilePath);
				}

				RunUtil(Util.ilasm, targetFramework, arguments,
					"Failed to assemble " + inputILFilePath, userOutput);
			}
			catch (System.Exception ex)
			{
				// Only failures carrying this method's own error prefix are wrapped: those from a
				// nonzero exit code or a timeout. The CodeException holds the IL file path, so
				// CompileTimeLogger copies that file into its log folder. Other exceptions, such
				// as a cancel or a failed start, pass through unchanged.
				if (ex.Message.StartsWith("Failed to assemble "))
				{
					throw new CodeException(ex.Message, ex, inputILFilePath);
				}
				throw;
			}
		}

		public static void InstallAssembly(
			string assemblyPath,
			IUserOutput userOutput)
		{
			string arguments = "/i \"" + assemblyPath + "\"";
			RunUtil(Util.gacutil, DEFAULT_TARGET_FRAMEWORK, arguments,
				"Failed to install " + assemblyPath + " into GAC", userOutput);
		}

		public static void UninstallAssembly(
			string assemblyName,
			IUserOutput userOutput)
		{
			string arguments = "/u \"" + assemblyName + "\"";
			RunUtil(Util.gacutil, DEFAULT_TARGET_FRAMEWORK, arguments,
				"Failed to uninstall " + assemblyName + " from GAC", userOutput);
		}

		public static bool IsAssemblyInstalled(
			string assemblyName,
			IUserOutput userOutput)
		{
			ArrayList list = ListInstaledAssemblies(assemblyName, userOutput);

			return list.Count > 0;
		}

		public static ArrayList ListInstaledAssemblies(
			string assemblyName,
			IUserOutput userOutput)
		{
			string arguments = "/nologo /l \"" + assemblyName + "\"";
			string output = RunUtil(Util.gacutil, DEFAULT_TARGET_FRAMEWORK, arguments,
				"Failed to lookup " + assemblyName + " in GAC", userOutput);

			Regex assemblyListingRegex = new Regex(
					":\\r\\n(  (?<InstalledAssembly>" + assemblyName + "[^\\r\\n]*)\\r\\n)*" +
					"\\r\\n[^=]* = \\d+\\r\\n$",
					RegexOptions.Singleline | RegexOptions.IgnoreCase);

			Match assemblyListMatch = assemblyListingRegex.Match(output);

			// Output that does not match the expected layout is treated as an error, not as an
			// empty list.
			if (!assemblyListMatch.Success)
			{
				throw new System.Exception("Unable to process gacutil output while listing " + assemblyName);
			}

			ArrayList assemblies = new ArrayList(assemblyListMatch.Groups["InstalledAssembly"].Captures.Count);
			foreach (Capture installedAssembly in assemblyListMatch.Groups["InstalledAssembly"].Captures)
			{
				assemblies.Add(installedAssembly.Value);
			}

			return assemblies;
		}

		/// <summary>
		/// exePath must be the full path to the tool. errorMessage is written to userOutput and
		/// begins the exception message for a timeout or a nonzero exit code.
		/// </summary>
		public static string runProcess(string exePath, string arguments, IUserOutput userOutput, string errorMessage)
		{
			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = exePath,
				Arguments = arguments,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				ErrorDialog = false
			};

			using (Process proc = Process.Start(psi))
			{
				if (proc == null)
				{
					if (userOutput != null)
					{
						userOutput.WriteLine("Failed to start " + exePath +
							". Is " + exePath + " file missing or corrupted?");
					}
					throw new System.Exception("Failed to start " + exePath);
				}

				// Both streams are drained on their own threads while the tool runs; read only after
				// exit, a tool that fills either pipe buffer blocks and never exits.
				string outputText = null;
				string errorText = null;
				Thread outputReader = new Thread(delegate() { outputText = proc.StandardOutput.ReadToEnd(); });
				Thread errorReader = new Thread(delegate() { errorText = proc.StandardError.ReadToEnd(); });
				outputReader.IsBackground = true;
				errorReader.IsBackground = true;
				outputReader.Start();
				errorReader.Start();

				// The deadline is fixed once before the loop, DEFAULT_TIMEOUT_MS (60 s) from now.
				System.DateTime exitTime = System.DateTime.Now.AddMilliseconds(DEFAULT_TIMEOUT_MS);

				// even though this is not exactly what WaitForExit does internally it should work
				while (!proc.HasExited)
				{
					if (System.DateTime.Now >= exitTime)
					{
						proc.Kill();
						if (userOutput != null)
						{
							userOutput.WriteLine(errorMessage);
						}
						throw new System.Exception(errorMessage + " because of a timeout in a tool.");
					}

					// Cancel is checked between sleeps, so it is noticed within one
					// BUILD_CANCEL_CHECK_INTERVAL_MS. The tool is killed and
					// ThreadInterruptedException is thrown instead of a plain Exception, with
					// nothing written to userOutput.
					if (CancelState.Cancel)
					{
						proc.Kill();
						throw new ThreadInterruptedException();
					}

					Thread.Sleep(Constants.BUILD_CANCEL_CHECK_INTERVAL_MS);
				}

				// Joining after exit makes sure both texts are complete before they are read.
				outputReader.Join();
				errorReader.Join();
				// The exception text puts standard error before standard output, both after
				// errorMessage.
				if (proc.ExitCode != 0)
				{
					if (userOutput != null)
					{
						userOutput.WriteLine(errorMessage);
					}
					throw new System.Exception(errorMessage + " with error(s)\r\n" + errorText + "\r\n" + outputText);
				}

				return outputText;
			}
		}

		#endregion PUBLIC INTERFACE

		/// <summary>
		/// Resolves the executable and runs it. For example, ilasm with DOTNET472 gives
		/// &lt;InstallRoot&gt;\v4.0.30319\ilasm.exe, because the file name comes from the Util
		/// member name.
		/// </summary>
		static string RunUtil(
			Util util,
			long targetFramework,
			string arguments,
			string errorMessage,
			IUserOutput userOutput)
		{
			SetupUtilPaths(userOutput);

			string utilPath;
			switch (util)
			{
				case Util.ildasm:
					{
						utilPath = _windowsSdkToolsPath;
						break;
					}
				case Util.ilasm:
					{
						// 2.0, 3.0 and 3.5 targets use the v2.0.50727 ilasm; every listed 4.x
						// target uses the v4.0.30319 one. Any other value,
						// DEFAULT_TARGET_FRAMEWORK included, throws.
						switch (targetFramework)
						{
							case FrameworkUtilFacade.DOTNET20:
							case FrameworkUtilFacade.DOTNET30:
							case FrameworkUtilFacade.DOTNET35:
								utilPath = _framework20Path;
								break;
							case FrameworkUtilFacade.DOTNET40:
							case FrameworkUtilFacade.DOTNET403:
							case FrameworkUtilFacade.DOTNET45:
							case FrameworkUtilFacade.DOTNET451:
							case FrameworkUtilFacade.DOTNET452:
							case FrameworkUtilFacade.DOTNET46:
							case FrameworkUtilFacade.DOTNET461:
							case FrameworkUtilFacade.DOTNET462:
							case FrameworkUtilFacade.DOTNET47:
							case FrameworkUtilFacade.DOTNET471:
							case FrameworkUtilFacade.DOTNET472:
							case FrameworkUtilFacade.DOTNET48:
								utilPath = _framework40Path;
								break;
							default:
								throw new System.Exception("Unsupported target .NET Framework (2) " + targetFramework);
						}
						break;
					}
				case Util.gacutil:
					{
						utilPath = _windowsSdkToolsPath;
						break;
					}
				default:
					{
						throw new System.Exception("Unknown util " + util);
					}
			}

			string utilName = util.ToString();
			utilPath = Path.Combine(utilPath, utilName + ".exe");

			return runProcess(utilPath, arguments, userOutput, errorMessage);
		}

		static void SetupUtilPaths(IUserOutput userOutput)
		{
			lock (_lockObj)
			{
				// Setup counts as done only once the SDK tools path is stored at the end. A throw
				// anywhere below leaves it empty, so the next call starts the search over.
				if (!string.IsNullOrEmpty(_windowsSdkToolsPath))
				{
					return;
				}

				RegistryKey dotNetKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework");
				if (dotNetKey == null)
				{
					dotNetKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\.NETFramework");
				}
				if (dotNetKey == null)
				{
					if (userOutput != null)
					{
						userOutput.WriteLine(@"Missing registry key \HKLM\SOFTWARE\Microsoft\.NETFramework. Is .NET framework properly installed?");
					}
					throw new System.Exception(@"Missing registry key \HKLM\SOFTWARE\Microsoft\.NETFramework.");
				}

				string dotNetToolsSdkInstallRoot = (string)dotNetKey.GetValue("sdkInstallRootv2.0");
				string dotNetBaseInstallRoot = (string)dotNetKey.GetValue("InstallRoot");

				dotNetKey.Close();

				// ilasm's framework folders are built from InstallRoot. sdkInstallRootv2.0 is used
				// only as the last SDK fallback.
				_framework20Path = Path.Combine(dotNetBaseInstallRoot, "v2.0.50727");
				_framework40Path = Path.Combine(dotNetBaseInstallRoot, "v4.0.30319");

				// 1) try Net FX SDK 4.x and 2.0
				string sdkPath = FindSdkPath(
					@"SOFTWARE\Microsoft\Microsoft SDKs\NETFXSDK",
					netfxSdkVersions,
					@"\WinSDK-NetFx40Tools");

				// 1.1) try Net FX SDK 4.x and 2.0 in WOW6432Node
				if (sdkPath == null)
				{
					sdkPath = FindSdkPath(
						@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SDKs\NETFXSDK",
						netfxSdkVersions,
						@"\WinSDK-NetFx40Tools");
				}

				// 2) try Win SDK 6.x-10.x
				if (sdkPath == null)
				{
					sdkPath = FindSdkPath(
						@"SOFTWARE\Microsoft\Microsoft SDKs\Windows",
						windowsSdkVersions,
						string.Empty);
				}

				// 2.1) try Win SDK 6.x-10.x in WOW6432Node
				if (sdkPath == null)
				{
					sdkPath = FindSdkPath(
						@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SDKs\Windows",
						windowsSdkVersions,
						string.Empty);
				}

				// 3) try env key for Win SDK 7.0 at least
				if (sdkPath == null)
				{
					// Falls back to the WindowsSdkDir environment variable, then to the
					// sdkInstallRootv2.0 value. Only when that is also absent does the check below
					// fail.
					sdkPath = System.Environment.GetEnvironmentVariable("WindowsSdkDir");

					// 4) but if not found default to .NET FX SDK otherwise fail
					if (sdkPath == null)
					{
						sdkPath = dotNetToolsSdkInstallRoot;
					}
				}

				if (sdkPath == null)
				{
					if (userOutput != null)
					{
						userOutput.WriteLine("Cannot find Windows SDK tools folder. Is Visual Studio properly installed?");
					}
					throw new System.Exception("Cannot find Windows SDK tools folder.");
				}

				_windowsSdkToolsPath = sdkPath;
			}
		}

		/// <summary>
		/// Tries the registry path under HKLM first, then the same path under HKCU.
		/// </summary>
		static string FindSdkPath(string key, string[] sdkVersions, string subkeySuffix)
		{
			// 64bit tools do not come as part of Net FX SDK (well they do not, but other 64 bit tools are picked up instead and this is desired)
			// tools for AnyCPU are considered to be x64 first, 32bit second

			// first look in native registry view (32-bit assumed, as we are x86-a assembly)
			string sdkPath = FindSdkPath(Registry.LocalMachine, key, sdkVersions, subkeySuffix);

			if (sdkPath != null)
			{
				return sdkPath;
			}

			// then try the current user view (which will default to emulated view if HKLM one fails, thus being Wow6432Node)
			return FindSdkPath(Registry.CurrentUser, key, sdkVersions, subkeySuffix);
		}

		static string FindSdkPath(RegistryKey hive, string key, string[] sdkVersions, string subkeySuffix)
		{
			// The first version whose subkey (version plus suffix, e.g. 4.8\WinSDK-NetFx40Tools)
			// exists ends the search. Its InstallationFolder value is returned, or null if that
			// value is missing, in which case the caller moves on to its next source.
			RegistryKey sdksKey = hive.OpenSubKey(key);
			if (sdksKey != null)
			{
				foreach (string sdkVersion in sdkVersions)
				{
					RegistryKey sdkKey = sdksKey.OpenSubKey(sdkVersion + subkeySuffix);
					if (sdkKey != null)
					{
						string sdkToolsInstallationFolder = (string)sdkKey.GetValue("InstallationFolder");
						sdkKey.Close();
						sdksKey.Close();

						return sdkToolsInstallationFolder;
					}
				}

				sdksKey.Close();
			}
			return null;
		}
	}
}
