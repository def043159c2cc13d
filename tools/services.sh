# Sourced by tools/test.sh and tools/run.sh: starts and stops what the programs talk to on this machine.
#   Xvfb on $DISPLAY (default :99), the backend stand-in on 127.0.0.1:18080 (stubs/backend),
#   mosquitto on 127.0.0.1:1883, the certificate service stand-in on https 127.0.0.1:28000 (stubs/certservice,
#   key certificate from $DALVORA_CERTINFO). LD_LIBRARY_PATH holds out/: Mono looks for ole32 (COM) there.
export DISPLAY=${DISPLAY:-:99}
export MONO_IOMAP=all
export PATH="$ROOT/stubs/bin:$PATH"
export LD_LIBRARY_PATH="$ROOT/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
SERVICES_RUN=${SERVICES_RUN:-$ROOT/run}
export DALVORA_CERTINFO=${DALVORA_CERTINFO:-$SERVICES_RUN/certinfo.txt}
services_start() {
  mkdir -p "$SERVICES_RUN"
  SERVICE_PIDS=""
  local n=${DISPLAY#:}
  if ! kill -0 "$(cat /tmp/.X$n-lock 2>/dev/null)" 2>/dev/null; then
    rm -f "/tmp/.X$n-lock" "/tmp/.X11-unix/X$n"
    Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 & SERVICE_PIDS="$SERVICE_PIDS $!"
  fi
  if [ -f stubs/backend/backend.py ] && ! (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null; then
    python3 stubs/backend/backend.py --port 18080 --dir "$SERVICES_RUN/backend" >"$SERVICES_RUN/backend.log" 2>&1 & SERVICE_PIDS="$SERVICE_PIDS $!"
  fi
  if ! (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null; then
    printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' > "$SERVICES_RUN/mosquitto.conf"
    mosquitto -c "$SERVICES_RUN/mosquitto.conf" >"$SERVICES_RUN/mosquitto.log" 2>&1 & SERVICE_PIDS="$SERVICE_PIDS $!"
  fi
  if ! (exec 3<>/dev/tcp/127.0.0.1/28000) 2>/dev/null; then
    python3 stubs/certservice/certservice.py --dir "$SERVICES_RUN/certservice" >"$SERVICES_RUN/certservice.log" 2>&1 & SERVICE_PIDS="$SERVICE_PIDS $!"
  fi
  sleep 1
}
services_stop() {
  for p in $SERVICE_PIDS; do kill "$p" 2>/dev/null; done
}
