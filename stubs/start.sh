#!/bin/sh
# Starts the launcher as a user would: builds it, lays a fresh bridge folder in run/bridge from
# stubs/bridge with the exe in its tools/, and runs it with mono, stubs/bin first on PATH.
# "stubs/start.sh admin" writes data/launcher.json with "adminMenu": true first.
set -e
cd "$(dirname "$0")/.."
dotnet build -c Release -o run/build OnlyStreamBridgeLauncher.csproj
rm -rf run/bridge
cp -r stubs/bridge run/bridge
mkdir -p run/bridge/tools run/bridge/data
cp run/build/OnlyStreamBridgeLauncher.exe run/bridge/tools/
[ "$1" = admin ] && echo '{ "adminMenu": true }' > run/bridge/data/launcher.json
export PATH="$PWD/stubs/bin:$PATH"
[ -n "$DISPLAY" ] || exec xvfb-run -a mono run/bridge/tools/OnlyStreamBridgeLauncher.exe
exec mono run/bridge/tools/OnlyStreamBridgeLauncher.exe
