#!/bin/bash
# Builds everything, starts the device simulators, runs the tests under Mono, stops the simulators.
set -e
cd "$(dirname "$0")"
dotnet build VirgoRT.sln -nologo -v:q -clp:NoSummary
bash stubs/Simulators/start-sims.sh
trap 'bash stubs/Simulators/start-sims.sh stop' EXIT
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
    tests/VirgoRT.Tests/bin/Debug/net48/VirgoRT.Tests.dll -parallel none -noshadow
