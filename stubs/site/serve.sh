#!/bin/sh
# Stand-in for the project's site: packs a sample addon (its manifest and the voice-over service
# stand-in), publishes mac/latest.json with the zip's SHA-256 beside news.json and its image, and serves
# them on 127.0.0.1 with Python's http.server. Usage: serve.sh [port], then LRUS_SITE=http://127.0.0.1:port/
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8765}
site=$(mktemp -d)
mkdir -p "$site/package" "$site/mac"
printf '## Title: LocalizatorRUS\n## Version: 1.0.0\n' > "$site/package/LocalizatorRUS.txt"
cp "$here/../service/LocalizatorRUS-Mac" "$site/package/"
(cd "$site/package" && python3 -m zipfile -c "$site/mac/LocalizatorRUS-mac.zip" LocalizatorRUS.txt LocalizatorRUS-Mac)
sha=$(sha256sum "$site/mac/LocalizatorRUS-mac.zip" | cut -d' ' -f1)
printf '{"version": "1.0.0", "url": "mac/LocalizatorRUS-mac.zip", "sha256": "%s"}\n' "$sha" > "$site/mac/latest.json"
cp -r "$here/news.json" "$here/assets" "$site/"
exec python3 -m http.server --bind 127.0.0.1 --directory "$site" "$port"
