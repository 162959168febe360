#!/usr/bin/env bash
# Installs what the program and its tests need, builds them and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth dcmtk python3 >/dev/null
dotnet build tests/Tests.csproj -nologo -v q
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" \
	tests/bin/Debug/net48/Tests.dll --noresult --noheader
