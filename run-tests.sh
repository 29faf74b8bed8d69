#!/usr/bin/env bash
# Builds the launcher and its tests, then runs the tests under Mono with the xunit console runner.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/FenbeTec.Tests/FenbeTec.Tests.csproj -nologo -v q
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
log=$(mktemp)
set +e
# The installer tests write under the user folders: give the run its own home.
home=$(mktemp -d)
HOME=$home XDG_DATA_HOME=$home/.local/share mono "$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/FenbeTec.Tests/bin/Debug/net48/FenbeTec.Tests.dll "$@" | tee "$log"
rc=${PIPESTATUS[0]}
set -e
# The runner's summary as one plain line: "tests: N passed, N failed, N skipped".
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$log" |
    awk '{ print "tests: " ($1 - $3 - $4) " passed, " ($2 + $3) " failed, " $4 " skipped" }'
exit "$rc"
