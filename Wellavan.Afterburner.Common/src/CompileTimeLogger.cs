/*
 * Appends an error report to Afterburner.log in a Log folder under Utils.InstallationPath,
 * creating the folder on first use. Each report holds a separator, the time, both assembly
 * versions and the message. When an exception is given, the report adds its message and stack,
 * plus one level of inner exception. For a CodeException it also keeps the code at fault, either
 * by copying the referenced file into the log folder or by writing the excerpt with a marker at
 * the offset. If anything fails while logging, the text built so far is shown in an error message
 * box instead.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;

namespace Wellavan.Afterburner.Common
{
	public static class CompileTimeLogger
	{
		public const string LOG_DIR_NAME = "Log";
		const string LOG_FILE_NAME = "Afterburner.log";
		static string _logDirPath;
		static string _logFilePath;

		static string _informationalVersion;
		static string _releaseVersion;

		public static void LogException(string message, Exception ex)
		{
			StringBuilder log = new StringBuilder(1024);
			try
			{
				InitializeLogDir();

				log.Append("--------------------------------------------------------------------------\r\n");
				log.Append("Time: " + DateTime.Now.ToString() + "\r\n");
				log.Append("Informational Version: " + InformationalVersion + "\r\n");
				log.Append("Release Version: " + ReleaseVersion + "\r\n");

				log.Append("Message: " + message + "\r\n\r\n");

				if (ex != null)
				{
					log.Append("Exception: " + ex.Message + "\r\n\r\n");
					log.Append("Stack:\r\n" + ex.StackTrace + "\r\n\r\n");

					if (ex.InnerException != null)
					{
						log.Append("Inner exception: " + ex.InnerException.Message + "\r\n\r\n");
						log.Append("Inner exception stack:\r\n" + ex.InnerException.StackTrace + "\r\n\r\n");
					}

					CodeException ccx = ex as CodeException;
					if (ccx != null)
					{
						if (ccx.FilePath != null)
						{
							try
							{
								// The copy gets a fresh GUID name with the source file's
								// extension, so repeated copies of the same file get distinct
								// names, and the log line records that name.
								string fileName = Guid.NewGuid().ToString() + Path.GetExtension(ccx.FilePath);
								File.Copy(ccx.FilePath, Path.Combine(_logDirPath, fileName));
								log.Append("Reference file: " + fileName + "\r\n\r\n");
							}
							catch (Exception cex)
							{
								log.Append("Reference file: failed to copy - " + cex.Message + "\r\n\r\n");
							}
						}
						else
						{
							log.Append("Code excerpt:\r\n\r\n");
							// The marker <@> is placed at the offset: excerpt "abcdef" with offset
							// 2 is written as ab<@>cdef.
							log.Append(ccx.CodeExcerpt.Substring(0, ccx.ExcerptOffset));
							log.Append("<@>");
							log.Append(ccx.CodeExcerpt.Substring(ccx.ExcerptOffset) + "\r\n\r\n");
						}
					}
				}

				log.Append("\r\n\r\n");

				// The true argument appends to the existing log rather than replacing it.
				using (StreamWriter writer = new StreamWriter(_logFilePath, true))
				{
					writer.Write(log.ToString());
				}
			}
			catch (Exception lex)
			{
				// log is declared outside the try, so a failure partway through still shows
				// whatever had been appended.
				MessageBox.Show(
					"Wellavan Afterburner failed to log an internal error message:\r\n"
					+ log.ToString() + "\r\nCause:\r\n" + lex.Message + "\r\nLocation:\r\n" + lex.StackTrace,
					"Wellavan Afterburner", MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
		}

		public static string InformationalVersion
		{
			get
			{
				InitializeVersions();
				return _informationalVersion;
			}
		}

		public static string ReleaseVersion
		{
			get
			{
				InitializeVersions();
				return _releaseVersion;
			}
		}

		/// <summary>
		/// Both paths are computed once; after _logDirPath is set, later calls return immediately.
		/// </summary>
		private static void InitializeLogDir()
		{
			if (!String.IsNullOrEmpty(_logDirPath))
			{
				return;
			}

			_logDirPath = Path.Combine(Utils.InstallationPath, LOG_DIR_NAME);
			Directory.CreateDirectory(_logDirPath);
			_logFilePath = Path.Combine(_logDirPath, LOG_FILE_NAME);
		}

		private static void InitializeVersions()
		{
			// Cached after the first read. The executing assembly must carry an
			// AssemblyInformationalVersionAttribute, or attributes[0] throws.
			if (!String.IsNullOrEmpty(_informationalVersion))
			{
				return;
			}

			Assembly executing = Assembly.GetExecutingAssembly();
			object[] attributes = executing.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
			_informationalVersion = ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
			_releaseVersion = executing.GetName().Version.ToString();
		}
	}
}
