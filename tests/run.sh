#!/usr/bin/env bash
# Builds everything (placeholder APKs from stubs/apk embedded) and runs the tests under Xvfb
# (in the runner's own AppDomain: Mono's WinForms at times fails to open the display in a second one).
set -o pipefail
cd "$(dirname "$0")/.." || exit 1
dotnet build IxvoTro.slnx -p:ApkDir="$PWD/stubs/apk/" || exit 1
cd tests/bin/Debug/net48 && xvfb-run -a mono xunit.console.exe IxvoTro.Tests.dll -parallel none -noappdomain
