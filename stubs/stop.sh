#!/usr/bin/env bash
# Stops the stand-ins that start.sh started (their process ids are in stubs/.run).
here=$(cd "$(dirname "$0")" && pwd)
for name in api proxy mariadb; do
  pidfile="$here/.run/$name.pid"
  if [ -f "$pidfile" ]; then
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null && while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
    rm -f "$pidfile"
  fi
done
exit 0
