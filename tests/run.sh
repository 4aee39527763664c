#!/bin/bash
# The README's test command: installs and starts what the tests need, builds and runs all tests.
set -e
cd "$(dirname "$0")/.."
source stubs/setup.sh
dotnet build tests -c Release -nologo -v q
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Release/net48/QualaVo.Tests.dll
