#!/usr/bin/env bash
# Builds the solution and runs every test under Mono (Windows Forms tests need an X display).
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then exec xvfb-run -a "$0" "$@"; fi
dotnet build Security.sln -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
set +e
mono "$runner" tests/bin/Release/net48/Security.Tests.dll "$@" | tee "$log"
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/echo "tests: $((\1-\3-\4)) passed, \3 failed, \4 skipped"/p' "$log" | sh
exit $status
