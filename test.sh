#!/bin/bash
# Builds everything, then runs each test class under Mono on freshly started simulators and with the
# program's kept state (wafers, carriers, counters, changed settings) cleared, so no class depends on another.
set -e
cd "$(dirname "$0")"
dotnet build VirgoRT.sln -nologo -v:q -clp:NoSummary
set +e
trap 'bash stubs/Simulators/start-sims.sh stop' EXIT
out=stubs/RtHost/bin/Debug/net48
failed=""
run_class() {
    rm -f $out/WaferData.xml $out/CarrierData.xml $out/StatsData.xml $out/Config/System.sccfg.user
    bash stubs/Simulators/start-sims.sh start ${SIM_ARGS:-} >/dev/null || return 1
    mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
        tests/VirgoRT.Tests/bin/Debug/net48/VirgoRT.Tests.dll -parallel none -noshadow -class VirgoRT.Tests.$1
}
# A class that fails is run once more on fresh simulators (the simulated plant's timing varies with machine load).
for cls in $(grep -ho "public class \w*Tests\b" tests/VirgoRT.Tests/*.cs | awk '{print $3}' | sort); do
    run_class $cls || { echo "test.sh: $cls failed, running it again"; run_class $cls; } || failed="$failed $cls"
done
if [ -n "$failed" ]; then echo "test.sh: FAILED:$failed"; exit 1; fi
echo "test.sh: all test classes passed"
