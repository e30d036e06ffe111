#!/usr/bin/env bash
# Setup step: writes the registry values that the parts read, for this machine (Mono keeps the
# registry in files). InstallationPath names the build folder bin/, which plays the installation folder.
set -e
here=$(cd "$(dirname "$0")" && pwd)
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\SOFTWARE\\Wellavan\\Afterburner\", \"InstallationPath\", \"$here/bin\");" >/dev/null
echo "InstallationPath = $here/bin"
