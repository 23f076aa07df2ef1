#!/usr/bin/env bash
# Builds the module and its tests, and runs the tests under Mono with a registry of their own.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Agent.InstrumentConfigReporter.Tests.csproj -c Release -nologo -v q
export MONO_REGISTRY_PATH="$(mktemp -d)"
# The agent's https callback endpoint (127.0.0.1:42828) needs a certificate bound to its port; Mono's
# HttpListener reads it from $XDG_CONFIG_HOME/.mono/httplistener (httpcfg writes it there).
export XDG_CONFIG_HOME="$(mktemp -d)"
makecert -r -n "CN=127.0.0.1" -sv "$XDG_CONFIG_HOME/agent.pvk" "$XDG_CONFIG_HOME/agent.cer" >/dev/null
httpcfg -add -port 42828 -cert "$XDG_CONFIG_HOME/agent.cer" -pvk "$XDG_CONFIG_HOME/agent.pvk" >/dev/null
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Release/net48/Agent.InstrumentConfigReporter.Tests.dll -noshadow "$@"
