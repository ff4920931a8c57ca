#!/usr/bin/env bash
# Starts the service the way its users run it, with what it needs from stubs/ (README): the
# elevator-system stand-in in the background, reading live reports from the named pipe
# run/elevator-reports, and the service in the foreground on the database beside it (created
# from the schema with stubs/sample-data.sql when missing) until Ctrl+C. Queues and logs are
# written under run/. MONO_THREADS_PER_CPU: the service keeps several thread-pool threads blocked
# in its loops, and Mono's pool starts with one thread a core and adds more slowly.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/JalvaroService" -c Release -nologo -v q
dotnet build "$here/stubs/ElevatorStandIn" -c Release -nologo -v q
mkdir -p "$here/run"
cd "$here/run"
[ -p elevator-reports ] || mkfifo elevator-reports
exec 3<> elevator-reports
mono "$here/stubs/ElevatorStandIn/bin/Release/net48/ElevatorStandIn.exe" "$@" <&3 &
trap 'kill $! 2> /dev/null || true' EXIT
MONO_THREADS_PER_CPU=16 DNAFUSION_SEED="$here/stubs/sample-data.sql" mono "$here/JalvaroService/bin/Release/net48/JalvaroService.exe"
