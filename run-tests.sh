#!/usr/bin/env bash
# Builds everything in the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build NorbeVio.sln
dotnet test NorbeVio.sln --no-build

# The Tray is net48 Windows Forms: its tests run under Mono on a virtual display, with a scratch data folder.
XDG_DATA_HOME="$(mktemp -d)" xvfb-run -a mono \
  "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/NorbeVio.Tray.Tests/bin/Debug/net48/NorbeVio.Tray.Tests.dll
