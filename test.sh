#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build LambdaGUI.sln -c Release -nologo
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/LambdaGUI.Tests/bin/Release/net48
MONO_IOMAP=all xvfb-run -a mono "$runner" LambdaGUI.Tests.dll -noshadow -parallel none
