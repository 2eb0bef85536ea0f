#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono; they start their own host (see tests/HostFixture.cs).
set -e
cd "$(dirname "$0")"
bash build.sh
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe tests/bin/Debug/net48/WcfService1TestUploader.Tests.dll
