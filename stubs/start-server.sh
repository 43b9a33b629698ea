#!/usr/bin/env bash
# Stand-in store server runner: copies stubs/data to a data folder, puts the built stand-in game
# (Game.exe) into every game version folder and the stand-in installer (MeltaDexInstaller.exe) into
# every launcher version folder, then runs StoreServer.exe on it.
# Usage: stubs/start-server.sh [port=5080] [dataDir=/tmp/allator-store]   (KEEP=1 keeps an existing dataDir)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-5080}"
dir="${2:-/tmp/allator-store}"
built() {
    local f; f="$(ls "$here"/*/bin/Debug/net48/"$1" 2>/dev/null | head -n 1)"
    [ -n "$f" ] || { echo "start-server: $1 not built (dotnet build stubs/$2)" >&2; exit 1; }
    echo "$f"
}
server="$(built StoreServer.exe StoreServer)"
game="$(built Game.exe Game)"
installer="$(built MeltaDexInstaller.exe Installer)"
case "$dir" in /|"") echo "start-server: refusing data folder '$dir'" >&2; exit 1;; esac
if [ -d "$dir" ] && [ "${KEEP:-0}" = 1 ]; then
    echo "start-server: keeping $dir"
else
    rm -rf "$dir"
    mkdir -p "$dir"
    cp -r "$here/data/." "$dir/"
fi
for d in "$dir"/games/*/*/ "$dir"/next/*/*/; do if [ -d "$d" ]; then cp "$game" "$d"; fi; done
for d in "$dir"/launcher/*/; do if [ -d "$d" ]; then cp "$installer" "$d"; fi; done
exec mono "$server" "$port" "$dir"
