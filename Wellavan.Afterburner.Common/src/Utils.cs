/*
 * Reads the install directory from the registry once, when the class is first used. Also supplies
 * a fixed temp-file path and a helper that shortens nested class names.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Wellavan.Afterburner.Common
{
    static public class Utils
    {
        private static string installationPath;

        static Utils()
        {
            // Keys are tried in this order: machine key, machine WOW key, user key, user WOW key.
            // A key that cannot be opened yields null and is skipped.
            RegistryKey[] regKeys = new RegistryKey[]
                {
                    Registry.LocalMachine.OpenSubKey(Constants.AFTERBURNER_REGISTRY_KEY),
                    Registry.LocalMachine.OpenSubKey(Constants.AFTERBURNER_REGISTRY_WOW_KEY),
                    Registry.CurrentUser.OpenSubKey(Constants.AFTERBURNER_REGISTRY_KEY),
                    Registry.CurrentUser.OpenSubKey(Constants.AFTERBURNER_REGISTRY_WOW_KEY)
                };
            foreach (RegistryKey regKey in regKeys)
            {
                if(regKey != null)
                {
                    // The first key holding a non-null value wins, and later keys are not read for
                    // the path.
                    if (installationPath == null)
                    {
                        string installPath = (string)regKey.GetValue(Constants.AFTERBURNER_INSTALL_PATH_REGISTRY_NAME);
                        if (installPath != null)
                        {
                            installationPath = installPath;
                        }
                    }
                    // Every opened key is closed, including those after the path was found.
                    regKey.Close();
                }
            }
        }

        public static string InstallationPath
        {
            get
            {
                // Null when none of the keys holds the install-path value.
                return installationPath;
            }
        }

        public static string TempFilePath
        {
            get
            {
                // The same file name is returned on every call, inside the current user's temp
                // directory.
                return Path.Combine(Path.GetTempPath(), "Wellavan.Afterburner.ThreadsMap.dat");
            }
        }


        static public string GetAncesstorIfCompilerGeneratedNestedClass(string classNamespaceAndNestedName)
        {
            // Cuts at the first "/'<". For example, "A.B/'<Run>d__0'" becomes "A.B". A name
            // without the marker is returned unchanged.
            int compilerGeneratedClassNestingStartIndex = classNamespaceAndNestedName.IndexOf("/'<");
            if (compilerGeneratedClassNestingStartIndex >= 0)
            {
               return classNamespaceAndNestedName.Substring(0, compilerGeneratedClassNestingStartIndex);
            }
            return classNamespaceAndNestedName;
        }
    }
}
