#!/usr/bin/env bash
# Starts the stand-ins, each on 127.0.0.1: MariaDB (port 13306, own data folder under stubs/.run)
# loaded afresh with DrsDatabase/drs.sql, the dialect proxy in front of it (port 13307, where the
# client's ODBC connection string points) and the RetailAssistant API stand-in (port 5180).
# Installs what is missing with apt-get. Safe to run twice: running stand-ins are stopped first.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
"$here/stop.sh"

missing=()
for package in mariadb-server odbc-mariadb unixodbc; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

mkdir -p "$run"
rm -rf "$run/api"
if [ ! -d "$run/mysql" ]; then
  mariadb-install-db --user=root --datadir="$run/mysql" >"$run/mariadb-install.log" 2>&1
fi
mariadbd --user=root --datadir="$run/mysql" --socket="$run/mariadb.sock" --pid-file="$run/mariadbd.pid" \
  --bind-address=127.0.0.1 --port=13306 --skip-ssl >"$run/mariadb.log" 2>&1 &
echo $! >"$run/mariadb.pid"

dotnet build -nologo -v q "$here/DrsDatabase/DialectProxy" -o "$run/proxy" >/dev/null
dotnet build -nologo -v q "$here/RetailAssistantApi" -o "$run/api-bin" >/dev/null

for _ in $(seq 60); do
  mariadb-admin --socket="$run/mariadb.sock" ping >/dev/null 2>&1 && break
  sleep 0.5
done
mariadb --socket="$run/mariadb.sock" -uroot <"$here/DrsDatabase/drs.sql"

dotnet "$run/proxy/DialectProxy.dll" 13307 13306 >"$run/proxy.log" 2>&1 &
echo $! >"$run/proxy.pid"
dotnet "$run/api-bin/RetailAssistantApi.dll" --contentRoot "$here/RetailAssistantApi" >"$run/api.log" 2>&1 &
echo $! >"$run/api.pid"

for _ in $(seq 60); do
  if (exec 3<>/dev/tcp/127.0.0.1/13307 && exec 4<>/dev/tcp/127.0.0.1/5180) 2>/dev/null; then
    echo "Stand-ins running: DRS database through the proxy on 127.0.0.1:13307, API on http://127.0.0.1:5180 (batches: stubs/.run/api.log)."
    exit 0
  fi
  sleep 0.5
done
echo "Stand-ins did not start; see $run/*.log" >&2
exit 1
