#!/usr/bin/env bash
# Installs what the build, the tests and the runs need on a new Debian machine; safe to run twice.
set -eu
PKGS="mono-complete xvfb gcc libleveldb1d mosquitto mosquitto-clients libsqlite3-0 python3 xauth iproute2 net-tools openssl"
missing=""
for p in $PKGS; do
  dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq $missing >/dev/null
fi
# the broker is started by the scripts that need it, not as a system service
if command -v systemctl >/dev/null 2>&1; then systemctl disable --now mosquitto >/dev/null 2>&1 || true; fi
[ -x /etc/init.d/mosquitto ] && /etc/init.d/mosquitto stop >/dev/null 2>&1 || true
