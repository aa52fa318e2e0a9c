#!/usr/bin/env bash
# Builds the add-in, its stand-ins and the tests, starts the Gmail stand-in, trusts its certificate,
# runs the tests under mono, and stops the stand-in.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/GBackupSolution.Tests.csproj -nologo -v q
dotnet build stubs/Gmail/Gmail.csproj -nologo -v q
export GMAIL_STANDIN_MAIL=$(mktemp -d)
OPENSSL_CONF=$PWD/stubs/Gmail/openssl.cnf dotnet stubs/Gmail/bin/Debug/net10.0/Gmail.dll "$GMAIL_STANDIN_MAIL" > "$GMAIL_STANDIN_MAIL/gmail.log" 2>&1 &
trap "kill $!" EXIT
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null && break; sleep 0.2; done
cert-sync --user "$GMAIL_STANDIN_MAIL/localhost.pem" > /dev/null
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/GBackupSolution.Tests.dll -noshadow
