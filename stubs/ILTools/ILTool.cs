// Stand-in for Windows' ildasm.exe and ilasm.exe (not to be had on Linux), started by
// Common.FrameworkUtilFacade. Named ildasm.exe or ilasm.exe, it takes the Windows switches
// (/nobar, /linenum, /out=, /quiet, /dll, /output=, /key=, ...), hands them on as '-' switches to
// the CoreCLR tool of the same name in the folder <machine>/ beside it (from NuGet's
// runtime.linux-x64/-arm64.Microsoft.NETCore.ILDAsm / .ILAsm), and, as ildasm, writes the IL
// with CRLF line ends, as the Windows ildasm does.
namespace Wellavan.Afterburner.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    public static class ILTool
    {
        /// <summary>
        /// A switch is '/' and a word, with an optional =value or :value; paths have a further '/'.
        /// </summary>
        private static readonly Regex _switchRegex = new Regex(@"^/(?<Name>[A-Za-z0-9]+)(?<Value>[=:].*)?$", RegexOptions.Singleline);

        public static int Main(string[] args)
        {
            string self = Assembly.GetEntryAssembly().Location;
            string tool = Path.GetFileNameWithoutExtension(self).ToLowerInvariant();
            string machine = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
            string toolPath = Path.Combine(Path.Combine(Path.GetDirectoryName(self), machine), tool);

            var toolArgs = new List<string>();
            string outFile = null;
            foreach (string arg in args)
            {
                Match m = _switchRegex.Match(arg);
                if (!m.Success)
                {
                    toolArgs.Add(Quote(arg));
                    continue;
                }

                string name = m.Groups["Name"].Value.ToLowerInvariant();
                string value = m.Groups["Value"].Success ? m.Groups["Value"].Value.Substring(1) : null;
                if (name == "nobar")
                {
                    // The progress bar is Windows only; the CoreCLR ildasm rejects the switch.
                    continue;
                }
                if (tool == "ildasm" && name == "out")
                {
                    outFile = value;
                }
                toolArgs.Add(Quote("-" + name + (value == null ? "" : "=" + value)));
            }

            var psi = new ProcessStartInfo(toolPath, string.Join(" ", toolArgs.ToArray()))
            {
                UseShellExecute = false
            };
            using (Process proc = Process.Start(psi))
            {
                proc.WaitForExit();
                if (outFile != null && proc.ExitCode == 0 && File.Exists(outFile))
                {
                    ToCrLf(outFile);
                }
                return proc.ExitCode;
            }
        }

        /// <summary>
        /// Byte-wise, so the file's encoding stays as the tool wrote it (CR and LF never occur
        /// inside a UTF-8 sequence).
        /// </summary>
        private static void ToCrLf(string path)
        {
            byte[] input = File.ReadAllBytes(path);
            var output = new MemoryStream(input.Length + input.Length / 20);
            for (int i = 0; i < input.Length; ++i)
            {
                if (input[i] == '\n' && (i == 0 || input[i - 1] != '\r'))
                {
                    output.WriteByte((byte)'\r');
                }
                output.WriteByte(input[i]);
            }
            File.WriteAllBytes(path, output.ToArray());
        }

        private static string Quote(string arg)
        {
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }
}
