#!/usr/bin/env bash
# Builds and installs the stand-ins in stubs/ (see README.md). Each block below is one stand-in
# and skips its work when it is already done.
set -euo pipefail
cd "$(dirname "$0")/.."

# --- PowerShell: pwsh 7.6.10 (dotnet tool) runs FirewallStore.ps1 with stubs/NetSecurity ---
if [ ! -x .tools/pwsh ] || [ ! -d .tools/.store/powershell/7.6.10 ]; then
    dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
fi
