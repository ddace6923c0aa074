#!/usr/bin/env bash
# Stand-in for the update server, which is not part of this program. It publishes this source for
# win-x64 with a higher version, packs it as package.zip, writes the feed with the package's real
# SHA-256 and serves the folder over HTTP on 127.0.0.1 only.
#   PORT     port to serve on (default 8765)
#   VERSION  version of the published package (default 9.9.0)
# Further arguments go to dotnet publish.
# Feeds served: version.json (the update), bad-hash.json (same package, wrong SHA-256) and
# malformed.json (not a valid feed). Point the program at one with
#   COUNTDOWN_UPDATE_FEED=http://127.0.0.1:$PORT/version.json
set -euo pipefail

here="$(cd "$(dirname "$0")" && pwd)"
repo="$(cd "$here/../.." && pwd)"
port="${PORT:-8765}"
version="${VERSION:-9.9.0}"
base="http://127.0.0.1:$port"
out="$here/out"
www="$out/www"

rm -rf "$out"
mkdir -p "$www"
dotnet publish "$repo/Countdown.Native" -c Release -r win-x64 --self-contained \
    -p:PublishSingleFile=true -p:Version="$version" -o "$out/publish" "$@"

# The published files sit at the root of the zip, Countdown.Native.exe among them.
(cd "$out/publish" && python3 -m zipfile -c "$www/package.zip" *)
sha="$(sha256sum "$www/package.zip" | cut -d' ' -f1)"

cat > "$www/version.json" <<JSON
{
  "version": "$version",
  "package": "$base/package.zip",
  "sha256": "$sha",
  "notes": "本地测试更新 $version",
  "minOs": "6.1"
}
JSON
sed "s/$sha/$(printf '0%.0s' $(seq 64))/" "$www/version.json" > "$www/bad-hash.json"
printf '{"version": "%s", "package": ' "$version" > "$www/malformed.json"

echo "package.zip $sha"
echo "COUNTDOWN_UPDATE_FEED=$base/version.json"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$www"
