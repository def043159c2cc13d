#!/usr/bin/env bash
# Builds the native stand-ins (see each .c file's top comment) into the program folder: bash stubs/native/build.sh [OUTDIR]
set -eu
out=$(mkdir -p "${1:-$(dirname "$0")/../../out}" && cd "${1:-$(dirname "$0")/../../out}" && pwd)
cd "$(dirname "$0")"
for lib in GetSKSB scanreco ole32 win32stub; do
  gcc -shared -fPIC -O2 -Wall -Wno-unused-parameter -Wno-format-truncation -o "$out/lib$lib.so" "$lib.c"
done
