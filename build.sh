#!/usr/bin/env bash
# Builds every project, the native stand-in library and installs the stand-in programs.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build IMUpdate.slnx
