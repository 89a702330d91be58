#!/usr/bin/env bash
# Builds the tray program and its tests, then runs every test under Mono on a virtual display.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/LorvatorTray.Tests -nologo -v quiet || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
(cd tests/LorvatorTray.Tests/bin/Debug/net48 && xvfb-run -a mono "$runner" LorvatorTray.Tests.dll -noshadow) | tee "$log"
status=${PIPESTATUS[0]}
read -r total errors failed skipped < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log")
if [ -z "${total:-}" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
exit "$status"
