#!/usr/bin/env bash
# Builds every project and the stand-ins, and installs SqlPackage.exe where FindSqlPackage finds it.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
gcc -shared -fPIC -O2 -Wall -o stubs/advapi32/libadvapi32.so stubs/advapi32/advapi32.c
dotnet build IMUpdate.slnx
mkdir -p "$ProgramFiles/Microsoft SQL Server/150/DAC/bin"
cp stubs/SqlPackage/bin/Debug/net48/SqlPackage.exe "$ProgramFiles/Microsoft SQL Server/150/DAC/bin/"
