#!/usr/bin/env bash
# Builds every project of the solution and runs all the tests under Mono (and Xvfb, for the forms).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Zalbevan.sln -nologo -v q
# The tests keep their data (settings, layouts, logs) in a folder of their own.
data=$(mktemp -d)
trap 'rm -rf "$data"' EXIT
XDG_DATA_HOME="$data" MONO_IOMAP=all xvfb-run -a mono tests/bin/xunit.console.exe tests/bin/Zalbevan.Tests.dll -noshadow -noappdomain -parallel none
