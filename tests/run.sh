#!/usr/bin/env bash
# Builds the module and its tests, and runs the tests under Mono with a registry of their own.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Agent.InstrumentConfigReporter.Tests.csproj -c Release -nologo -v q
export MONO_REGISTRY_PATH="$(mktemp -d)"
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Release/net48/Agent.InstrumentConfigReporter.Tests.dll -noshadow "$@"
