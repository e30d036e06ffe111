#!/usr/bin/env bash
# Setup step: writes the registry values that the parts read, for this machine (Mono keeps the
# registry in files). InstallationPath names the build folder bin/, which plays the installation folder.
set -e
here=$(cd "$(dirname "$0")" && pwd)
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\SOFTWARE\\Wellavan\\Afterburner\", \"InstallationPath\", \"$here/bin\");" >/dev/null
echo "InstallationPath = $here/bin"
# Where Common.FrameworkUtilFacade finds ilasm.exe (InstallRoot\v4.0.30319) and ildasm.exe (NETFX SDK
# tools folder): the stand-ins of stubs/ILTools, built into bin/.
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\.NETFramework\", \"InstallRoot\", \"$here/bin/Framework\"); Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Microsoft SDKs\\NETFXSDK\\4.8\\WinSDK-NetFx40Tools\", \"InstallationFolder\", \"$here/bin/NETFXSDK\");" >/dev/null
echo "ilasm.exe in $here/bin/Framework/v4.0.30319, ildasm.exe in $here/bin/NETFXSDK"
