#!/bin/sh
# Builds the Win32 stand-in (the *.c files here) beside this script: libstratumwin32.so.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -Wno-unused-parameter -o libstratumwin32.so *.c -lX11 -lXss -lXcomposite -lXRes -lgdiplus
