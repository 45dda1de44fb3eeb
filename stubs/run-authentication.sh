#!/usr/bin/env bash
# Starts Authentication (part 004) with one launch link, as a browser does, against the service
# stand-in (stubs/ServiceStub) on 127.0.0.1, under Xvfb:
#
#   stubs/run-authentication.sh ["<link>" [data folder]]   (no link: the program's quiet start)
#
# Build first: dotnet build 004_Authentication/Authentication.csproj and
# stubs/ServiceStub/ServiceStub.csproj. The data folder (default stubs/ServiceStub/sample) holds the
# service's answers; its requests.log shows what the program asked. The program's log is in
# LOGS beside Authentication.exe, and the downloader (Bq) and patcher (Z) stand-ins there record the
# command line they got in Bq.args and Z.args. Without a DISPLAY it runs under xvfb-run and closes
# each message box with Enter after a few seconds; with one, it runs there and you answer the windows.
# DORROLIX_PORT picks the port (default 8765).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
data=$(cd "${2:-$root/stubs/ServiceStub/sample}" && pwd)
port=${DORROLIX_PORT:-8765}
exe=$root/004_Authentication/bin/Debug/net48/Authentication.exe

dotnet "$root/stubs/ServiceStub/bin/Debug/net10.0/ServiceStub.dll" "$port" "$data" > "$data/service.out" &
service=$!
trap 'kill $service' EXIT
until grep -q listening "$data/service.out"; do kill -0 $service; sleep 0.2; done

export DORROLIX_SERVICE_URL=http://127.0.0.1:$port/
if [ -n "${DISPLAY:-}" ]; then
  mono "$exe" ${1+"$1"}; exit
fi
xvfb-run -a bash -c '
  mono "$0" "$@" & program=$!
  while kill -0 $program 2>/dev/null; do
    sleep 3
    for w in $(xdotool search --onlyvisible --name . 2>/dev/null); do
      xdotool windowfocus --sync $w key Return 2>/dev/null || true
    done
  done
  wait $program' "$exe" ${1+"$1"}
