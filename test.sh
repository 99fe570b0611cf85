#!/usr/bin/env bash
# Builds everything, starts the SQL Server stand-in on a fresh data folder and the web client
# (fastcgi-mono-server4 behind nginx), and runs the tests under Mono; the tests start the update
# service under mono-service themselves. The update service and the web client run from copies in a
# temporary folder (IM_SERVICE_FOLDER, IM_WEBCLIENT_FOLDER), so that the checkout's own files stay as they were.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
source stubs/env.sh
rm -rf /tmp/im-sqlserver-tests "$SC_DATA_FILE"
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe --data /tmp/im-sqlserver-tests > /tmp/im-sqlserver-tests.log 2>&1 &
SQLSERVER_PID=$!
COPIES="$(mktemp -d /tmp/im-tests.XXXXXX)"
cp -r IM.Service.UpdateServiceHost/bin/Debug/net48 "$COPIES/service"
cp -r IMUpdate.UpdateClient "$COPIES/webclient"
export IM_SERVICE_FOLDER="$COPIES/service" IM_WEBCLIENT_FOLDER="$COPIES/webclient"
WEBCLIENT="$IM_WEBCLIENT_FOLDER"
(cd "$WEBCLIENT" && exec fastcgi-mono-server4 /applications=/:"$WEBCLIENT" /socket=tcp:127.0.0.1:9000 > /tmp/im-webclient-fastcgi.log 2>&1) &
WEBCLIENT_PID=$!
nginx -p "$WEBCLIENT/" -c nginx.conf
trap 'kill $SQLSERVER_PID $WEBCLIENT_PID; nginx -p "$WEBCLIENT/" -c nginx.conf -s stop; rm -rf "$COPIES"' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
for i in $(seq 120); do curl -sf -o /dev/null -m 60 http://127.0.0.1:8090/ && break; sleep 1; done
PACKAGES="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/IM.Tests/bin/Debug/net48/IM.Tests.dll
