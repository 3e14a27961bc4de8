#!/bin/sh
# Builds every project of FabStation.slnx and runs the tests under Mono; exits non-zero when either fails.
set -e
cd "$(dirname "$0")"
dotnet build FabStation.slnx -c Debug
mono tests/bin/Debug/runner/xunit.console.exe tests/bin/Debug/FabStation.Tests.dll -noshadow -parallel none
