#!/usr/bin/env bash
# Builds everything, starts the site (the page tests call it), runs every test assembly under Mono
# with xunit's console runner, stops the site and prints "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build Security.slnx -nologo -v q -nodeReuse:false || exit 1
NO_BUILD=1 web/start || { web/stop; exit 1; }
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
mono "$runner" tests/*/bin/Debug/*.Tests.dll -parallel none 2>&1 | tee .site/tests.log
status=${PIPESTATUS[0]}
web/stop
totals=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' .site/tests.log |
  awk -F'[:,] *' '{t+=$2; e+=$4; f+=$6; s+=$8} END {printf "%d passed, %d failed, %d skipped", t-e-f-s, e+f, s}')
echo "${totals:-0 passed, 1 failed}"
[ -n "$totals" ] || status=1
exit "$status"
