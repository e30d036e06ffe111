/*
 * Runs the ildasm, ilasm and gacutil command-line tools as hidden child processes and turns their
 * exit codes and text output into results or exceptions. Every public method builds a quoted
 * argument string and hands it to RunUtil. RunUtil first resolves the tool paths from the registry
 * through SetupUtilPaths, then starts the tool, drains its output streams, and polls for exit
 * against a 60-second deadline and the Reassembler.Cancel flag. The resolved paths are static and
 * shared by all callers, so the registry lookup succeeds at most once per process. The two GAC
 * lookup methods parse gacutil's listing text directly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Wellavan.Afterburner.Lib {

	public static class FrameworkUtilFacade {

		/// <summary>
		/// Only Itanium and x64 add switches in AssembleAssembly; AnyCPU and x86 add none and leave
		/// the platform to ilasm's default.
		/// </summary>
		public enum PlatformTarget {
			AnyCPU,
			x86,
			x64,
			Itanium
		}

		/// <summary>
		/// none adds no debug switch; full and pdbonly both make AssembleAssembly delete any
		/// existing .pdb beside the output assembly first.
		/// </summary>
		public enum DebugInfo {
			none,
			full,
			pdbonly
		}

		//
		// Public methods
		//
		public static void DisassembleAssembly ( string inputAssemblyFilePath, string outputILFilePath, IUserOutput userOutput ) {
			// /out sends the IL to outputILFilePath, /linenum keeps source line references in the
			// IL, and /nobar suppresses ildasm's progress window.
			RunUtil(
				Util.ildasm,
				"/nobar /linenum /out=\"" + outputILFilePath + "\" \"" + inputAssemblyFilePath + "\"",
				"Failed to disassemble " + inputAssemblyFilePath,
				userOutput
			);
		}

		/// <summary>
		/// Builds the ilasm switch string piece by piece, then runs it. baseAddress and
		/// fileAllignment use -1 to mean no switch. A base of 0x400000 appends " /base=4194304",
		/// because long concatenation writes decimal. outputType becomes a switch as given, so
		/// "dll" yields " /dll".
		/// </summary>
		public static void AssembleAssembly ( string inputILFilePath, string resourceFilePath, string outputAssemblyFilePath, string outputType, bool inheritFromObject, bool optimize, long baseAddress, long fileAllignment, PlatformTarget platformTarget, DebugInfo debugInfo, IUserOutput userOutput ) {
			string options = string.Empty;
			if (!inheritFromObject) {
				options += " /noautoinherit";
			}

			if (baseAddress != -1) {
				options += " /base=" + baseAddress;
			}
			if (fileAllignment != -1) {
				options += " /alignment=" + fileAllignment;
			}

			switch (platformTarget) {
				case PlatformTarget.Itanium:
					options += " /pe64 /itanium";
					break;
				case PlatformTarget.x64:
					options += " /pe64 /x64";
					break;
			}

			// Set only when a PDB will be produced, so a stale PDB from an earlier build is
			// removed before ilasm writes the new one.
			bool deleteOldPDBFile = false;
			switch (debugInfo) {
				case DebugInfo.full:
					// With optimize set, /debug=opt keeps debug info while still allowing
					// optimization; otherwise plain /debug is used.
					if (optimize) {
						options += " /debug=opt";
					} else {
						options += " /debug";
					}
					deleteOldPDBFile = true;
					break;
				case DebugInfo.pdbonly:
					options += " /pdb";
					deleteOldPDBFile = true;
					break;
			}

			if (deleteOldPDBFile) {
				string pdbFilePath = Path.ChangeExtension(outputAssemblyFilePath, ".pdb");
				if (File.Exists(pdbFilePath)) {
					File.Delete(pdbFilePath);
				}
			}

			// Both paths are wrapped in quotes so paths containing spaces stay single arguments;
			// the resource switch, when present, follows the input file.
			options += " /quiet /optimize /" + outputType + " /output=\"" + outputAssemblyFilePath + "\" \"" + inputILFilePath + "\"";
			if (resourceFilePath != null) {
				options += " /resource=\"" + resourceFilePath + "\"";
			}

			try {
				// The old assembly is removed before ilasm runs, so a failed assemble leaves no
				// earlier output at that path.
				if (File.Exists(outputAssemblyFilePath)) {
					File.Delete(outputAssemblyFilePath);
				}

				RunUtil(
					Util.ilasm,
					options,
					"Failed to assemble " + inputILFilePath,
					userOutput
				);
			} catch (Exception ex) {
				// RunUtil's timeout and non-zero-exit messages both begin with the errorMessage
				// passed in, so this prefix identifies an ilasm failure and rewraps it as a
				// ReassemblerException tied to the IL file. Cancellation and all other errors are
				// rethrown unchanged.
				if (ex.Message.StartsWith("Failed to assemble ")) {
					throw new ReassemblerException(ex.Message, inputILFilePath);
				}
				throw;
			}
		}

		public static void InstallAssembly ( string assemblyPath, IUserOutput userOutput ) {
			RunUtil(
				Util.gacutil,
				"/i \"" + assemblyPath + "\"",
				"Failed to install " + assemblyPath + " into GAC",
				userOutput
			);
		}

		public static void UninstallAssembly ( string assemblyName, IUserOutput userOutput ) {
			RunUtil(
				Util.gacutil,
				"/u \"" + assemblyName + "\"",
				"Failed to uninstall " + assemblyName + " from GAC",
				userOutput
			);
		}

		/// <summary>
		/// Answers from gacutil's count line: the text after the last "Number of items = " must
		/// parse as an integer, and any non-zero count means installed.
		/// </summary>
		public static bool IsAssemblyInstalled ( string assemblyName, IUserOutput userOutput ) {
			string output = RunUtil(
				Util.gacutil,
				"/nologo /l \"" + assemblyName + "\"",
				"Failed to lookup " + assemblyName + " in GAC",
				userOutput
			);
			int fidx;
			if ((fidx = output.LastIndexOf("Number of items = ")) == -1) {
				throw new Exception("Unable to process gacutil output while looking up " + assemblyName);
			}
			int numberOfItems;
			// Substring takes everything to the end of the output, and int.TryParse tolerates
			// surrounding whitespace, so "Number of items = 2\r\n" yields 2 and returns true.
			if (!int.TryParse(output.Substring(fidx + "Number of items = ".Length), out numberOfItems)) {
				throw new Exception("Unable to parse gacutil output while looking up " + assemblyName);
			}
			if (numberOfItems == 0) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Collects the entries listed under gacutil's header line, one per CRLF-terminated line,
		/// and stops at the first trimmed line that does not start with assemblyName.
		/// </summary>
		public static ArrayList ListInstaledAssemblies ( string assemblyName, IUserOutput userOutput ) {
			string output = RunUtil(
				Util.gacutil,
				"/nologo /l \"" + assemblyName + "\"",
				"Failed to lookup " + assemblyName + " in GAC",
				userOutput
			);
			int fidx;
			if ((fidx = output.IndexOf("The Global Assembly Cache contains the following assemblies:\r\n")) == -1) {
				throw new Exception("Unable to process gacutil output while listing " + assemblyName);
			}
			ArrayList instances = new ArrayList();
			fidx += "The Global Assembly Cache contains the following assemblies:\r\n".Length;
			while (true) {
				int fidx1;
				// The loop ends only when a line such as an empty one fails the prefix test; if
				// the output ends first, this throws instead of returning the partial list.
				if ((fidx1 = output.IndexOf("\r\n", fidx)) == -1) {
					throw new Exception("Unable to process gacutil output while listing instances of " + assemblyName);
				}
				string instance = output.Substring(fidx, fidx1 - fidx).Trim();
				// A plain prefix test: with assemblyName "Foo", an entry beginning "Foo.Bar," is
				// also collected.
				if (!instance.StartsWith(assemblyName)) {
					break;
				}
				instances.Add(instance);
				fidx = fidx1 + "\r\n".Length;
			}
			return instances;
		}

		//
		// Private methods and properties
		//
		static string RunUtil ( Util util, string arguments, string errorMessage, IUserOutput userOutput ) {
			// Setup must come before the switch because the path fields stay null until it
			// succeeds; after that it returns immediately.
			SetupUtilPaths(userOutput);
			string filePath;
			switch (util) {
				case Util.ildasm:
					filePath = _ildasmPath;
					break;
				case Util.ilasm:
					filePath = _ilasmPath;
					break;
				case Util.gacutil:
					filePath = _gacutilPath;
					break;
				default:
					throw new Exception("Unknown util " + util);
			}
			string utilName = util.ToString();

			// The tool path is quoted so a path with spaces stays one token. UseShellExecute must
			// be false for the stream redirection below to work.
			ProcessStartInfo processStartInfo = new ProcessStartInfo("\"" + filePath + "\"", arguments);
			processStartInfo.CreateNoWindow = true;
			processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			processStartInfo.UseShellExecute = false;
			processStartInfo.RedirectStandardOutput = true;
			processStartInfo.RedirectStandardError = true;
			processStartInfo.ErrorDialog = false;
			using (Process process = Process.Start(processStartInfo)) {
				if (process == null) {
					userOutput.WriteLine("Failed to start " + utilName + ". Is " + _ildasmPath + " file corrupted?");
					throw new Exception("Failed to start " + utilName);
				}

				// Both streams are drained on their own threads while the tool runs; read only after
				// exit, a tool that fills either pipe buffer would block and never exit.
				string outputText = null;
				string errorText = null;
				Thread outputReader = new Thread(delegate() { outputText = process.StandardOutput.ReadToEnd(); });
				Thread errorReader = new Thread(delegate() { errorText = process.StandardError.ReadToEnd(); });
				outputReader.IsBackground = true;
				errorReader.IsBackground = true;
				outputReader.Start();
				errorReader.Start();

				// Wall-clock polling every 100 ms means a hung tool is killed between 60 and
				// roughly 60.1 seconds after start, unless Cancel kills it sooner.
				DateTime endTime = DateTime.Now.AddMilliseconds(DEFAULT_TIMEOUT_MS);
				while (!process.HasExited) {
					if (DateTime.Now >= endTime) {
						process.Kill();
						userOutput.WriteLine(errorMessage);
						throw new Exception(errorMessage + " because of a timeout in the tool.");
					}
					// Cancellation surfaces as ThreadInterruptedException, the same type that
					// Reassembler.ProcessEachClass throws on Cancel.
					if (Reassembler.Cancel) {
						process.Kill();
						throw new ThreadInterruptedException();
					}
					Thread.Sleep(100);
				}

				// Joining after exit makes sure both texts are complete before they are read.
				outputReader.Join();
				errorReader.Join();
				// On failure, stderr comes before stdout in the message. On success, only stdout
				// is returned and stderr is dropped.
				if (process.ExitCode != 0) {
					userOutput.WriteLine(errorMessage);
					throw new Exception(errorMessage + " with error(s)" + "\r\n" + errorText + outputText);
				}
				return outputText;
			}
		}

		/// <summary>
		/// Resolves the tool paths once per process under a lock. A non-empty ildasm path marks
		/// setup as done, and it is set only after the ilasm and gacutil paths are found.
		/// </summary>
		static void SetupUtilPaths ( IUserOutput userOutput ) {
			lock (_lockObj) {
				if (_ildasmPath != null && _ildasmPath.Length > 0) {
					// it's already init
					return;
				}

				// The framework key is required. The SDK root read from it can be overridden by
				// the Windows SDK key below.
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(NET_REG_KEY);
				if (rk == null) {
					userOutput.WriteLine("Missing registry key \\HKLM\\SOFTWARE\\Microsoft\\.NETFramework. Is .NET framework properly installed?");
					throw new Exception("Missing registry key \\HKLM\\SOFTWARE\\Microsoft\\.NETFramework.");
				}

				string frameworkDir = ( string ) rk.GetValue(NET_REGVALUE1);
				string sdkDir = ( string ) rk.GetValue(NET_REGVALUE2);
				rk.Close();

				rk = Registry.LocalMachine.OpenSubKey(NET_SDK_REG_KEY);
				if (rk != null) {
					// When the Windows SDK key exists, its value wins even if missing: GetValue
					// then returns null, and setup fails at the SDK check below.
					sdkDir = ( string ) rk.GetValue(NET_SDK_REGVALUE);
					rk.Close();
				}

				if (frameworkDir != null) {
					// Registry directories are concatenated without adding a separator, so they
					// must end with a backslash, e.g. "X\\" gives "X\\v2.0.50727\\ilasm.exe".
					_ilasmPath = frameworkDir + ILASM_PATH;
					if (!File.Exists(_ilasmPath)) {
						userOutput.WriteLine("Cannot locate a necessary .NET framework tool in " + frameworkDir + "v2.0.50727. Is .NET framework properly installed?");
						throw new Exception("Cannot locate a necessary .NET framework tool in " + frameworkDir + "v2.0.50727.");
					}
				} else {
					userOutput.WriteLine("Canot locate in registry path to .NET framework installation. Is .NET framework properly installed?");
					throw new Exception("Canot locate in registry path to .NET framework installation");
				}

				if (sdkDir != null) {
					string ildasmPath = sdkDir + ILDASM_PATH;
					if (!File.Exists(ildasmPath)) {
						userOutput.WriteLine("Cannot locate ildasm tool in " + sdkDir + "bin. Is .NET framework properly installed?");
						throw new Exception("Cannot locate ildasm tool in " + sdkDir + "bin.");
					}
					
					_gacutilPath = sdkDir + GACUTIL_PATH;
					if (!File.Exists(_gacutilPath)) {
						userOutput.WriteLine("Cannot locate gacutil tool in " + sdkDir + "bin. Is .NET framework properly installed?");
						throw new Exception("Cannot locate gacutil tool in " + sdkDir + "bin.");
					}
					_ildasmPath = ildasmPath;
				} else {
					userOutput.WriteLine("Canot locate in registry path to .NET SDK installation. Is .NET framework properly installed?");
					throw new Exception("Canot locate in registry path to .NET SDK installation.");
				}
			}
		}

		//
		// Fields
		//
		enum Util {
			ildasm,
			ilasm,
			gacutil
		}

		/// <summary>
		/// Per-call limit enforced by RunUtil's polling loop.
		/// </summary>
		const int DEFAULT_TIMEOUT_MS = 60000;
		const string NET_REG_KEY = "SOFTWARE\\Microsoft\\.NETFramework";
		const string NET_REGVALUE1 = "InstallRoot";
		const string NET_REGVALUE2 = "sdkInstallRootv2.0";
		const string NET_SDK_REG_KEY = "SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows";
		const string NET_SDK_REGVALUE = "CurrentInstallFolder";
		const string ILASM_PATH = "v2.0.50727\\ilasm.exe";
		const string ILDASM_PATH = "bin\\ildasm.exe";
		const string GACUTIL_PATH = "bin\\gacutil.exe";
		static readonly object _lockObj = new object();
		/// <summary>
		/// These three paths are written only inside SetupUtilPaths's lock and are read by RunUtil
		/// after setup returns.
		/// </summary>
		static string _ildasmPath;
		static string _ilasmPath;
		static string _gacutilPath;
	}

}
