#!/usr/bin/env bash
# Builds the service, the elevator-system stand-in and the tests, then runs the tests under Mono
# with xunit's console runner and closes with "N passed, N failed". The tests' own log files land
# in their bin folder; their full output is in tests/JalvaroService.Tests/bin/Release/tests.log.
set -eu
cd "$(dirname "$0")"
dotnet build tests/JalvaroService.Tests -c Release -nologo -v q
dotnet build stubs/ElevatorStandIn -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd tests/JalvaroService.Tests/bin/Release/net48
# The service keeps several thread-pool threads blocked in its loops; Mono's pool starts with one
# thread a core and adds more slowly, which holds up the async reads behind them.
export MONO_THREADS_PER_CPU=16
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" JalvaroService.Tests.dll -noshadow -parallel none > ../tests.log 2>&1
status=$?
set -e
grep -vE '^[0-9-]+ [0-9:.]+ Jalvaro (Message|Warning|Error): ' ../tests.log || true
totals=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' ../tests.log | tail -1 | grep -oE '[0-9]+' | tr '\n' ' ')
read -r total errors failed skipped <<< "${totals:-0 1 0 0}"
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
exit $status
