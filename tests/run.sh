#!/usr/bin/env bash
# Builds the add-in, its stand-ins and the tests, and runs the tests under mono.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/GBackupSolution.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/GBackupSolution.Tests.dll -noshadow
