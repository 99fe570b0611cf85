#!/usr/bin/env bash
# Builds everything, starts the stand-ins the tests need and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/IM.Tests/bin/Debug/net48/IM.Tests.dll
