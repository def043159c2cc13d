#!/usr/bin/env bash
# Starts one program from out/ under Mono, as installed on Windows: bash tools/run.sh <galriRio|rendaVio|DalvoRaHelperUpdate> [args]
# Starts first what it talks to (Xvfb, the backend stand-in, mosquitto, the certificate service) when they are not
# running; they stay up for the programs that start each other. `bash tools/run.sh stop` ends them.
# Build first with tools/build.sh.
set -u
cd "$(dirname "$0")/.."
ROOT=$(pwd)
. tools/services.sh
if [ "$1" = stop ]; then
  kill $(cat "$SERVICES_RUN/services.pids" 2>/dev/null) 2>/dev/null; rm -f "$SERVICES_RUN/services.pids"; exit 0
fi
services_start
echo "$SERVICE_PIDS" >> "$SERVICES_RUN/services.pids"
prog=$1; shift
exec mono "out/$prog.exe" "$@"
