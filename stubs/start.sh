#!/usr/bin/env bash
# Starts the shop with what it needs on this machine: PostgreSQL (stubs/postgres.sh), the
# Providers stand-in (stubs/Providers) in the background, then the shop itself in the
# Production environment on http://127.0.0.1:5080. Run as root from the repository root.
set -e
cd "$(dirname "$0")/.."
bash stubs/postgres.sh
dotnet build stubs/Providers -v q -nologo
dotnet run --no-build --project stubs/Providers &
providers=$!
trap 'kill $providers 2>/dev/null' EXIT
dotnet run --project src --urls http://127.0.0.1:5080
