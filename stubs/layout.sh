#!/usr/bin/env bash
# Stand-in for the installer: builds AMRegistrar and the stand-in registration tool, then lays out
# <dir>/AirMount/<version>/ as the installer leaves it. AirMount.exe, AirMount.dll and
# LogicNP.EZNamespaceExtensions.dll are placeholders for the product's own files.
# Usage: stubs/layout.sh <dir> <version>. The resource folder becomes <dir>/AirMountResource/<version>.
set -euo pipefail
dir=$1
version=$2
here=$(cd "$(dirname "$0")" && pwd)

dotnet build -c Release -nologo -v q "$here/../src/AMRegistrar.csproj" >&2
dotnet build -c Release -nologo -v q "$here/RegTool/RegTool.csproj" >&2

install="$dir/AirMount/$version"
mkdir -p "$install/dll"
cp "$here/../src/bin/Release/net48/AMRegistrar.exe" "$here/../src/bin/Release/net48/NLog.dll" "$install/"
tool="$here/RegTool/bin/Release/net48/RegTool.exe"
cp "$tool" "$install/RegAsm_x86.exe"
cp "$tool" "$install/RegAsm_x64.exe"
cp "$tool" "$install/dll/RegisterExtensionDotNet40_x86.exe"
cp "$tool" "$install/dll/RegisterExtensionDotNet40_x64.exe"
echo "placeholder for the product's AirMount.exe" > "$install/AirMount.exe"
echo "placeholder for the product's AirMount.dll" > "$install/dll/AirMount.dll"
echo "placeholder for LogicNP.EZNamespaceExtensions.dll" > "$install/dll/LogicNP.EZNamespaceExtensions.dll"
echo "$install"
