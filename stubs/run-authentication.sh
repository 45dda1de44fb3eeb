#!/usr/bin/env bash
# Starts Authentication (part 004) with one launch link, as a browser does, against the service
# stand-in (stubs/ServiceStub) on 127.0.0.1, under Xvfb:
#
#   stubs/run-authentication.sh "<link>" [data folder]
#
# Build first: dotnet build 004_Authentication/Authentication.csproj and
# stubs/ServiceStub/ServiceStub.csproj. The data folder (default stubs/ServiceStub/sample) holds the
# service's answers; its requests.log shows what the program asked. The program's log is in
# LOGS beside Authentication.exe, and the downloader (Bq) and patcher (Z) stand-ins there record the
# command line they got in Bq.args and Z.args. A message box is closed with Enter after a few seconds.
# DORROLIX_PORT picks the port (default 8765).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
link=${1:?usage: run-authentication.sh \"<link>\" [data folder]}
data=$(cd "${2:-$root/stubs/ServiceStub/sample}" && pwd)
port=${DORROLIX_PORT:-8765}
exe=$root/004_Authentication/bin/Debug/net48/Authentication.exe

dotnet "$root/stubs/ServiceStub/bin/Debug/net10.0/ServiceStub.dll" "$port" "$data" > "$data/service.out" &
service=$!
trap 'kill $service' EXIT
until grep -q listening "$data/service.out"; do sleep 0.2; done

export DORROLIX_SERVICE_URL=http://127.0.0.1:$port/
xvfb-run -a bash -c '
  mono "$0" "$1" & program=$!
  while kill -0 $program 2>/dev/null; do
    sleep 3
    for w in $(xdotool search --onlyvisible --name . 2>/dev/null); do
      xdotool windowfocus --sync $w key Return 2>/dev/null || true
    done
  done
  wait $program' "$exe" "$link"
