#!/bin/bash
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/libkernel32.so stubs/kernel32.c
dotnet build
PATH="$PWD/stubs:$PATH" LD_PRELOAD="$PWD/stubs/bin/libkernel32.so" \
    mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
