#!/usr/bin/env bash
# Builds the program and its tests, then runs them under Mono and Xvfb with a throw-away HOME,
# so the tester's own trial count, registry and firm profile are neither read nor changed.
set -e
cd "$(dirname "$0")"
dotnet build tests/Firpta.Tests/Firpta.Tests.csproj -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" LANG=en_US.UTF-8 xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/Firpta.Tests/bin/Release/net48/Firpta.Tests.dll
