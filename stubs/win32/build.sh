#!/bin/sh
# Builds the Win32 stand-in (see win32.c) beside this script: libstratumwin32.so.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -Wno-unused-parameter -o libstratumwin32.so win32.c
