#!/usr/bin/env bash
# Stand-in for Card Manager's own setup (the host that CMSystemUpdate upgrades): it registers
# "App Path" under HKCU\Software\Exponential\Card Manager\2.0 in Mono's per-user registry.
# Usage: register-app-path.sh FOLDER
set -e
path=$(realpath "${1:?usage: register-app-path.sh FOLDER}")
csharp -e "Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\Exponential\Card Manager\2.0\").SetValue(\"App Path\", @\"$path\");"
echo "App Path = $path"
