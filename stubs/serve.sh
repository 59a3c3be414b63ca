#!/usr/bin/env bash
# Сервер обновлений для пробы на этой машине: пакует заглушку игры в zip, пишет version.json в stubs/site,
# launcher.json рядом с собранным лаунчером и раздаёт папку на 127.0.0.1.  bash stubs/serve.sh VERSION [PORT]
set -e
cd "$(dirname "$0")/.."
ver=${1:?version}; port=${2:-8080}; url=http://127.0.0.1:$port
dotnet build stubs -v q -o stubs/bin/game > /dev/null
mkdir -p stubs/site/pack/GoreExtraction
cp stubs/bin/game/Game.exe stubs/site/pack/GoreExtraction/
(cd stubs/site/pack && rm -f ../game-$ver.zip && python3 -m zipfile -c ../game-$ver.zip GoreExtraction)
zip=stubs/site/game-$ver.zip
cat > stubs/site/version.json <<JSON
{"version": "$ver", "zip": "$url/game-$ver.zip", "size": $(wc -c < $zip), "sha256": "$(sha256sum $zip | cut -d' ' -f1)", "exe": "Game.exe"}
JSON
echo "{\"manifestUrl\": \"$url/version.json\"}" > src/bin/Debug/net48/launcher.json
exec python3 -m http.server $port --bind 127.0.0.1 --directory stubs/site
