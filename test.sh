#!/usr/bin/env bash
# Builds the library, the driver, the stand-in kit (stubs/), the examples and the tests, then runs
# the tests under Mono in a virtual display. The last line reads "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Program.slnx -nologo -v quiet -clp:ErrorsOnly

runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/bin/Debug/net48
export LD_LIBRARY_PATH="$PWD/$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
status=0
rm -f "$out/results.xml"
xvfb-run -a mono "$runner" "$out/Tests.dll" -noshadow -parallel none -xml "$out/results.xml" "$@" || status=$?

[ -f "$out/results.xml" ] || { echo "0 passed, 1 failed"; exit 1; }
total=$(grep -o 'total="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
errors=$(grep -o 'errors="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
skipped=$(grep -o 'skipped="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
