#!/bin/sh
# Builds the stand-ins of stubs/ into the folder given (the program's output folder): libwlanapi.so,
# libuser32.so, and the shell stand-ins ncpa.cpl and ms-availablenetworks: in its subfolder bin/.
set -e
here=$(dirname "$0")
mkdir -p "$1/bin"
gcc -shared -fPIC -O2 -o "$1/libwlanapi.so" "$here/wlanapi.c"
gcc -shared -fPIC -O2 -o "$1/libuser32.so" "$here/user32.c" -lX11
cp "$here/shell-target" "$1/bin/ncpa.cpl"
cp "$here/shell-target" "$1/bin/ms-availablenetworks:"
