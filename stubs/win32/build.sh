#!/bin/sh
# Builds the Windows-desktop stand-in (see win32stub.c) into stubs/bin: libuser32.so, and the
# same object as libkernel32.so, libdwmapi.so, libuxtheme.so and liboleacc.so (plain copies).
# Run Mono with LD_LIBRARY_PATH=<repo>/stubs/bin.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../bin"
mkdir -p "$out"
rm -f "$out/libuser32.so"
gcc -O2 -Wall -shared -fPIC -fvisibility=hidden -Wl,-Bsymbolic \
    -o "$out/libuser32.so" "$here/win32stub.c" -lX11 -lpthread
for n in kernel32 dwmapi uxtheme oleacc; do
    rm -f "$out/lib$n.so"          # never write through an old symlink
    cp "$out/libuser32.so" "$out/lib$n.so"
done
echo "built $out/lib{user32,kernel32,dwmapi,uxtheme,oleacc}.so"
