#!/usr/bin/env bash
# Stand-in for the game's play site and its Windows clients, which are the game's own and can't be
# had here. For each client folder it builds a zip that holds a stand-in client under that client's
# exe name (a copy of Wine's own hostname.exe, a console program that ends by itself) and a manifest
# unix/<folder>.json, then serves them on 127.0.0.1 until stopped.
# Usage: stubs/site.sh [port]   (port 8017 when not given)
set -euo pipefail
port="${1:-8017}"
program=$(ls /usr/lib/*/wine/{x86_64,aarch64}-windows/hostname.exe 2>/dev/null | head -n 1 || true)
if [ -z "$program" ]; then
  echo "Wine's hostname.exe was not found: install Debian's wine package." >&2
  exit 1
fi
site=$(mktemp -d)
mkdir "$site/unix"
for client in 2016:DalratraPlayer2016.exe 2018:DalratraPlayer2018.exe 2020:DalratraPlayer.exe 2020dev:DevDalratraPlayerBeta.exe; do
  folder=${client%%:*}
  exe=${client#*:}
  mkdir "$site/$folder"
  cp "$program" "$site/$folder/$exe"
  (cd "$site/$folder" && python3 -m zipfile -c "../$folder.zip" "$exe")
  sha256=$(sha256sum "$site/$folder.zip" | cut -d ' ' -f 1)
  size=$(stat -c %s "$site/$folder.zip")
  file="{\"url\": \"http://127.0.0.1:$port/$folder.zip\", \"sha256\": \"$sha256\", \"size\": $size}"
  echo "{\"version\": \"1.0\", \"platforms\": {\"linux\": $file, \"mac\": $file}}" > "$site/unix/$folder.json"
done
echo "Serving the stand-in play site from $site at http://127.0.0.1:$port/"
cd "$site"
exec python3 -m http.server "$port" --bind 127.0.0.1
