#!/usr/bin/env bash
# Builds everything in the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build NorbeVio.sln
dotnet test NorbeVio.sln --no-build
