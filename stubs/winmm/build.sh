#!/usr/bin/env bash
# Builds the winmm.dll stand-in (see winmm.c) into DIR/libwinmm.so, where Mono finds it for "winmm.dll"
# when DIR is the program's folder or on LD_LIBRARY_PATH. Needs a C compiler (Debian's gcc).
# Usage: stubs/winmm/build.sh DIR
set -euo pipefail
out=$(mkdir -p "$1" && cd "$1" && pwd)
cc -shared -fPIC -O2 -o "$out/libwinmm.so" "$(dirname "$0")/winmm.c"
