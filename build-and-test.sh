#!/usr/bin/env bash
# Builds every project of the solution and runs all the tests under Mono (and Xvfb, for the forms).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Zalbevan.sln -nologo -v q
# The tests keep their data (settings, layouts, logs) in a folder of their own.
data=$(mktemp -d)
trap 'rm -rf "$data"' EXIT
# Every service core that the tests start keeps pool threads of its plug-ins waiting, so the pool starts larger.
XDG_DATA_HOME="$data" MONO_IOMAP=all MONO_THREADS_PER_CPU=16 xvfb-run -a mono tests/bin/xunit.console.exe tests/bin/Zalbevan.Tests.dll -noshadow -noappdomain -parallel none
