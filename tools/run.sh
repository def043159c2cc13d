#!/usr/bin/env bash
# Starts one program from out/ under Mono, as installed on Windows: bash tools/run.sh <galriRio|rendaVio|DalvoRaHelperUpdate> [args]
# Starts first what it talks to (Xvfb, the backend stand-in, mosquitto) when they are not running, and stops
# those again when the program exits. Build first with tools/build.sh.
set -u
cd "$(dirname "$0")/.."
ROOT=$(pwd)
. tools/services.sh
services_start
trap services_stop EXIT
prog=$1; shift
mono "out/$prog.exe" "$@"
