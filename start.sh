#!/usr/bin/env bash
# Builds the launcher, starts the stand-in feed (publishing release 1 if it has none), runs the
# launcher under Mono and stops the feed when the launcher closes.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v quiet
[ -f stubs/feed/latest.manifest ] || bash stubs/publish.sh 1
python3 stubs/feed.py &
feed=$!
trap 'kill $feed' EXIT
sleep 1
mono src/bin/Debug/net48/FemurLauncher.exe
