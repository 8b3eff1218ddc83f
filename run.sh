#!/usr/bin/env bash
# Starts the e-conomic stand-in, the licence-server stand-in and the host on 127.0.0.1; Ctrl+C stops all three.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build EConomicIntegration.slnx -v q -nologo
trap 'kill 0' EXIT
dotnet run --no-build --project stubs/EConomicApi -- --urls http://127.0.0.1:5081 &
dotnet run --no-build --project stubs/LicenseServer -- --urls http://127.0.0.1:5083 &
cd stubs/NopHost && dotnet run --no-build -- --urls http://127.0.0.1:5080
