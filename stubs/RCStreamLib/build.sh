#!/usr/bin/env bash
# Builds the RCStreamLib.dll stand-in (64-bit Windows DLL) with Debian's mingw-w64 cross compiler.
set -e
cd "$(dirname "$0")"
x86_64-w64-mingw32-gcc -std=c99 -Wall -O2 -shared -o RCStreamLib.dll RCStreamLib.c -Wl,--kill-at
