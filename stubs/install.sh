#!/bin/sh
# Stand-in for the product's installer, which is not part of this project. It lays out an install
# folder from the build: PVZLauncher.exe, VERSION, scripts/ with the desktop and agent stand-ins,
# and the Windows host's stand-ins where the launcher finds them. Mono answers "" for the system
# folder, so powershell.exe and netstat.exe are looked up from the working folder, which is the
# install folder. The native stand-ins, kernel32.so and libole32.so, are built into stubs/bin for
# the start command to carry, as they stand in for system libraries, not for installed files.
# Usage: stubs/install.sh INSTALL_DIR [PVZLauncher.exe]   (default: the Release build)
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
install=$1
exe=${2:-$stubs/../src/bin/Release/net48/PVZLauncher.exe}
mkdir -p "$install/scripts" "$install/WindowsPowerShell/v1.0"
cp "$exe" "$install/PVZLauncher.exe"
cp "$stubs/../src/VERSION" "$install/VERSION"
cp "$stubs/pvz-desktop-wpf.ps1" "$stubs/agent-windows.ps1" "$install/scripts/"
cp "$stubs/powershell.exe" "$install/WindowsPowerShell/v1.0/powershell.exe"
cp "$stubs/netstat.exe" "$install/netstat.exe"
mkdir -p "$stubs/bin"
cc -shared -fPIC -o "$stubs/bin/kernel32.so" "$stubs/kernel32.c"
cc -shared -fPIC -o "$stubs/bin/libole32.so" "$stubs/ole32.c"
