#!/usr/bin/env bash
# Builds the library, its stand-ins and the tests, then runs every test under Mono.
set -e
cd "$(dirname "$0")/.."
make -s -C stubs
dotnet build Document.Signer.API.sln -c Release -nologo -v q
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all MONO_DEBUG=no-gdb-backtrace
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
timeout -k 30 40m xvfb-run -a mono "$runner" tests/bin/Release/net48/Document.Signer.API.Tests.dll -noshadow -xml tests/bin/result.xml "$@"
