#!/usr/bin/env bash
# Starts POS Gateway Service on this machine: mono-service hosts it in the Windows service control
# manager's place, stubs/advapi32.c stands in for SetServiceStatus, and the POS endpoint stand-in
# (stubs/POSEndpoint) answers at the POSLambdaUrl of App.config. Ctrl-C, or
# `kill $(cat run/service.lock)` from another shell, stops the service through OnStop.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
out=$root/src/bin/Debug/net48
run=$root/run
mkdir -p "$run"

dotnet build "$root/src/POSGatewayService.csproj" -v q -nologo
dotnet build "$root/stubs/POSEndpoint/POSEndpoint.csproj" -v q -nologo
gcc -shared -fPIC -o "$run/libadvapi32.so" "$root/stubs/advapi32.c"

setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$out/POSGatewayService.exe.config"; }
url=$(setting POSLambdaUrl)
mono "$root/stubs/POSEndpoint/bin/Debug/net48/POSEndpoint.exe" "$url" \
  "$(setting POSLambdaTokenHeaderKey)" "$(setting POSLambdaToken)" "$run/endpoint" &
endpoint=$!
trap 'kill $endpoint 2>/dev/null || true' EXIT

echo "Service starting; watched folder: $(cd "$out" && realpath -m "$(setting WatchingFolderPath)")"
echo "Event log: $run/eventlog; endpoint stand-in data: $run/endpoint"
cd "$out"
MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$run/eventlog" LD_LIBRARY_PATH="$run" \
  mono-service --no-daemon -l:"$run/service.lock" POSGatewayService.exe &
service=$!
# mono-service stops the service on SIGTERM only: Ctrl-C is handed on as one.
trap 'kill -TERM $service 2>/dev/null' INT TERM
wait $service || wait $service
