#!/bin/sh
# Builds the three parts, the stand-ins and the tests, then runs the tests under Mono and Xvfb,
# and the page scripts' tests under node with jsdom.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
HOME="${TMPDIR:-/tmp}/ralvelor-test-home" xvfb-run -a mono "$HOME/.nuget/packages/nunit.consolerunner/3.22.0/tools/nunit3-console.exe" tests/bin/Tests.dll --inprocess --noresult
(cd tests/pages && npm ci --no-audit --no-fund --silent && node --test)
