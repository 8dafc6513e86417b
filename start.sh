#!/bin/sh
# Builds XPNetwork.exe and Settings.exe into build/, builds the stand-ins of stubs/ beside them,
# puts a writable copy of the example Wi-Fi state in place and starts the tray on $DISPLAY.
set -e
cd "$(dirname "$0")"
out=$PWD/build
dotnet build src/XPNetwork.csproj -c Release -o "$out" -v quiet -nologo
sh stubs/build.sh "$out"
cp stubs/wifi-state.example "$out/wifi-state"
export XPNETWORK_WIFI_STATE="$out/wifi-state" LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$out/bin:$PATH"
exec mono "$out/XPNetwork.exe"
