#!/usr/bin/env bash
# Builds and installs the stand-ins in stubs/ (see README.md). Each block below is one stand-in
# and skips its work when it is already done.
set -euo pipefail
cd "$(dirname "$0")/.."

# --- PowerShell: pwsh 7.6.10 (dotnet tool) runs FirewallStore.ps1 with stubs/NetSecurity ---
if [ ! -x .tools/pwsh ] || [ ! -d .tools/.store/powershell/7.6.10 ]; then
    dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
fi

# --- win32: kernel32, advapi32 and fwpuclnt stand-ins (gcc) -> stubs/win32/out/<dll name>.dll.so ---
# The service project copies stubs/win32/out/*.dll.so beside its output (and so beside the tests').
mkdir -p stubs/win32/out
for dll in kernel32 advapi32 fwpuclnt; do
    if [ ! -f "stubs/win32/out/$dll.dll.so" ] || [ "stubs/win32/$dll.c" -nt "stubs/win32/out/$dll.dll.so" ] \
        || [ stubs/win32/common.h -nt "stubs/win32/out/$dll.dll.so" ]; then
        gcc -std=c11 -O2 -Wall -shared -fPIC -o "stubs/win32/out/$dll.dll.so" "stubs/win32/$dll.c" -lpthread
    fi
done
# --- end win32 ---
