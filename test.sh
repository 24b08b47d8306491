#!/usr/bin/env bash
# Builds the solution, the stand-ins in stubs/, and runs the tests (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
if [ -d stubs ] && [ -f stubs/build.sh ]; then
    bash stubs/build.sh
fi
dotnet build Qualarix.slnx -v q -nologo
dotnet test Qualarix.slnx --no-build -v q -nologo "$@"
