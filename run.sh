#!/usr/bin/env bash
# Builds the agent, starts the stand-ins of stubs/ on 127.0.0.1 and runs the agent under Mono.
# Arguments go to the agent (--tray, --preview dark 1 out.png, ...).
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
OUT=$ROOT/build
SQL_PORT=14330
GATEWAY_PORT=18080
dotnet build src/CockpitSync.csproj -c Release -o "$OUT" -nologo -v q >/dev/null

PIDS=()
trap 'kill "${PIDS[@]}" 2>/dev/null || true' EXIT
if [ -f stubs/sqlserver.py ]; then
  python3 stubs/sqlserver.py "$SQL_PORT" stubs/zsrest.sql & PIDS+=($!)
fi
if [ -f stubs/gateway.py ]; then
  python3 stubs/gateway.py "$GATEWAY_PORT" stubs/stores.json "$OUT/gateway-data" & PIDS+=($!)
fi
[ -f "$OUT/config.json" ] || echo "{\"serverUrl\":\"http://127.0.0.1:$GATEWAY_PORT\"}" > "$OUT/config.json"
[ -f stubs/ZSRest.xdl ] && cp stubs/ZSRest.xdl "$OUT/"
export PATH="$ROOT/stubs:$PATH"
mono "$OUT/CockpitSync.exe" "$@"
