#!/usr/bin/env bash
# Stand-in for the release pipeline: builds the stand-in game (Game.cs) into
# <folder>/releases/N/Femur.exe and writes the signed <folder>/latest.manifest for it.
# Usage: bash stubs/publish.sh N [folder], the folder defaulting to stubs/feed.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
number=$1
folder=${2:-$here/feed}
mkdir -p "$folder/releases/$number"
game=$folder/releases/$number/Femur.exe
mcs -nologo -out:"$game" "$here/Game.cs"
payload=$(mktemp)
trap 'rm -f "$payload" "$payload.sig"' EXIT
printf 'FEMUR-WINDOWS-X64-V1\n%s\n%s\n%s' "$number" "$(stat -c %s "$game")" "$(sha256sum "$game" | cut -d' ' -f1)" > "$payload"
openssl dgst -sha256 -sign "$here/release-key.pem" -out "$payload.sig" "$payload"
printf '%s\n%s\n' "$(base64 -w0 "$payload")" "$(base64 -w0 "$payload.sig")" > "$folder/latest.manifest.new"
mv "$folder/latest.manifest.new" "$folder/latest.manifest"
echo "Published release $number to $folder"
