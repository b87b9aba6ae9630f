#!/usr/bin/env bash
# Lays out an install folder (install/: Launcher.exe at its root, the stand-in game under Bin/),
# starts the stand-in download server on 127.0.0.1:$PORT with stubs/UpdateServer/release, and
# starts the launcher under Mono pointed at it with the given arguments. Exits with its exit code.
set -eu
cd "$(dirname "$0")"
PORT=${PORT:-8765}
for p in src/Launcher.csproj stubs/Game/Game.csproj stubs/UpdateServer/UpdateServer.csproj; do
	dotnet build -nologo -v q "$p" >/dev/null
done
mkdir -p install/Bin
cp src/bin/Debug/net48/Launcher.exe install/
cp stubs/Game/bin/Debug/net48/MythwarII.exe install/Bin/
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "$PORT" stubs/UpdateServer/release > install/server.out 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until grep -qs serving install/server.out; do
	kill -0 $server 2>/dev/null || { cat install/server.out; exit 1; }
	sleep 0.2
done
MW2_UPDATE_URL="http://127.0.0.1:$PORT/" mono install/Launcher.exe "$@"
