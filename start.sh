#!/usr/bin/env bash
# Builds and starts the program with its stand-ins: the folder drives in drives/ (or the folder
# OFFLINEDVD_DRIVES names) and, when nothing answers on its port, the SQL Server stand-in.
set -eu
cd "$(dirname "$0")"
export OFFLINEDVD_DRIVES="${OFFLINEDVD_DRIVES:-$PWD/drives}"
mkdir -p "$OFFLINEDVD_DRIVES/D"
dotnet build src/OfflineDVD.NET.csproj -nologo -v q >/dev/null
if ! python3 -c 'import socket; socket.create_connection(("127.0.0.1", 1433), 1)' 2>/dev/null; then
	python3 stubs/sqlserver.py &
	sleep 1
fi
run=(env MONO_IOMAP=all mono src/bin/Debug/net48/OfflineDVD.NET.exe)
if [ -z "${DISPLAY:-}" ]; then
	run=(xvfb-run -a "${run[@]}")
fi
exec "${run[@]}"
