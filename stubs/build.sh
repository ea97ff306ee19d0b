#!/usr/bin/env bash
# Builds the stand-ins into build/: the Win32 stand-in (libuser32.so, libkernel32.so, which Mono
# loads for user32.dll and kernel32.dll) and the Lordatia stand-in (Lordatia.exe).
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p build/win32 build/lordatia
for lib in user32 kernel32; do
    gcc -shared -fPIC -O2 -o "build/win32/lib$lib.so" stubs/win32/win32.c -lX11
done
mcs -nologo -target:winexe -r:System.Windows.Forms -r:System.Drawing \
    -out:build/lordatia/Lordatia.exe stubs/lordatia/Lordatia.cs
