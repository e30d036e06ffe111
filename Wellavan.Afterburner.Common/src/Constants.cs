/*
 * Holds compile-time constants shared across the product's assemblies: web page addresses,
 * assembly and file names, registry keys and value names, IDE folder and executable names, version
 * ranges, and a few timing and font settings. Because these are const, their values are copied
 * into each referencing assembly when it is built. A change here therefore reaches other
 * assemblies only after they are rebuilt.
 */
namespace Wellavan.Afterburner.Common
{
    /// <summary>
    /// Product-wide names, paths and settings.
    /// </summary>
    public static class Constants
    {
        public const string PELSANOR_URL = "http://www.toolvendor.example";
        /// <summary>
        /// Each page address is built by compile-time concatenation onto the base address above, so
        /// changing the base moves all three pages together.
        /// </summary>
        public const string ONLINE_HELP_URL = PELSANOR_URL + "/Pages/OnlineHelp20Beta.aspx";
        public const string UPDATES_URL = PELSANOR_URL + "/Pages/Updates.aspx";
        public const string DOWNLOAD_URL = PELSANOR_URL + "/Pages/Download.aspx";

        public const string COMMON_ASSEMBLY_NAME = "Wellavan.Afterburner.Common";
        public const string RUNTIME_ASSEMBLY_NAME = "Wellavan.Afterburner.Runtime";
        public const string ADDIN_ASSEMBLY_NAME = "Wellavan.Afterburner.Addin";
        public const string THREADS_MAP_ASSEMBLY_NAME = "Wellavan.Afterburner.ThreadsMap";

        public const string ICON_FILE_NAME = "Afterburner.ico";
        public const string PREVIEW_FILE_NAME = "Preview.png";

        public const string LICENSE_FILE_NAME = "Wellavan Afterburner License.rtf";
        /// <summary>
        /// Utils checks both this key and the Wow6432Node one under machine and user hives.
        /// </summary>
        public const string AFTERBURNER_REGISTRY_KEY = @"SOFTWARE\Wellavan\Afterburner";
        /// <summary>
        /// Windows redirects registry access from 32-bit processes on 64-bit systems to the
        /// Wow6432Node subtree, which is why the key appears twice.
        /// </summary>
        public const string AFTERBURNER_REGISTRY_WOW_KEY = @"SOFTWARE\Wow6432Node\Wellavan\Afterburner";
        public const string AFTERBURNER_VS_PROCESS_ID_REGISTRY_NAME = "VSProcessId";
        public const string AFTERBURNER_INSTALL_PATH_REGISTRY_NAME = "InstallationPath";

        public const string EXTENSION_COMPANY_DIR = "Wellavan";
        public const string EXTENSION_PRODUCT_DIR = "Afterburner";
        public const string EXTENSION_RESOURCES_DIR = "Resources";
        public const string EXTENSION_MANIFEST_FILE_NAME = "extension.vsixmanifest";
        public const string EXTENSION_PKG_DEF_FILE_NAME = "Wellavan.Afterburner.Extension.pkgdef";
        public const string MANIFEST_JSON_FILE_NAME = "manifest.json";
        public const string CATALOG_JSON_FILE_NAME = "catalog.json";

        public const string VS_REGISTRY_KEY_PREFIX = @"SOFTWARE\Microsoft\VisualStudio";
        /// <summary>
        /// The capitalization differs from the Afterburner Wow key above. Registry key names are
        /// case-insensitive, so both spellings reach the same node.
        /// </summary>
        public const string VS_REGISTRY_WOW_KEY_PREFIX = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio";
        public const string VS_INSTALL_DIR_REGISTRY_NAME = "InstallDir";
        /// <summary>
        /// These hold no drive or leading separator, so they name a location only once they are
        /// joined onto a base folder.
        /// </summary>
        public const string VS_ADDINS_DIR = @"Microsoft\MSEnvShared\Addins";
        public const string VS_IDE_DIR = @"Common7\IDE";
        public const string VS_EXTENSIONS_DIR = @"Extensions";
        public const string VS_EXECUTABLE_NAME = "devenv.exe";

        public const string VS_WHERE_EXECUTABLE_NAME = "vswhere.exe";

        public const string INSTALLER_CONTEXT_COMMON_APP_DATA_FOLDER = "CommonAppDataFolder";
        public const string APPLICATION_DATA_FOLDER = "Application Data";

        /// <summary>
        /// Version ranges in interval notation: "[" includes and ")" excludes, so 14.0 up to but
        /// not 15.0.
        /// </summary>
        public const string VS_2015_VERSION = "[14.0,15.0)";
        /// <summary>
        /// Because each upper bound is excluded, version 15.9 falls in the 2017 range, while 16.0
        /// falls only in the 2019 range.
        /// </summary>
        public const string VS_2017_VERSION = "[15.0,16.0)";
        public const string VS_2019_VERSION = "[16.0,17.0)";

        /// <summary>
        /// Folder names used for each report kind.
        /// </summary>
        public const string DEADLOCK_PREDICTION_REPORT_DIR_NAME = "Deadlock_Prediction";
        public const string DISPOSE_MONITORING_REPORT_DIR_NAME = "Dispose_Monitoring";
        public const string THREADS_MAP_REPORT_DIR_NAME = "Threads_Map";

        /// <summary>
        /// How often, in milliseconds, a running build checks for cancellation.
        /// </summary>
        public const int BUILD_CANCEL_CHECK_INTERVAL_MS = 10;
        /// <summary>
        /// The threads-map text uses this typeface name and this font size.
        /// </summary>
        public const string THREADS_MAP_TYPEFACE = "Arial";
        public const int THREADS_MAP_FONT_SIZE = 10;
    }
}
