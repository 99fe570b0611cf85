#!/usr/bin/env bash
# Builds everything, starts the SQL Server stand-in on a fresh data folder and runs the tests
# under Mono; the tests start the update service under mono-service themselves.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
source stubs/env.sh
rm -rf /tmp/im-sqlserver-tests "$SC_DATA_FILE"
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe --data /tmp/im-sqlserver-tests > /tmp/im-sqlserver-tests.log 2>&1 &
SQLSERVER_PID=$!
trap 'kill $SQLSERVER_PID' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/IM.Tests/bin/Debug/net48/IM.Tests.dll
