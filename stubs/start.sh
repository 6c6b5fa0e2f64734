#!/usr/bin/env bash
# Starts the launcher as a player does, on the stand-ins of this folder. It builds the launcher and
# the stand-in patch server, lays out run/release (what the server serves) and run/client (the
# launcher's build output beside the game files, with param.ini changed and glogic.rcc missing),
# serves the release on 127.0.0.1, and starts the launcher from the client folder. The server stops
# when the launcher ends. PORT sets the server's port (8480).
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8480}
base="http://127.0.0.1:$port/patch/"
dotnet build src -c Release -o run/build -v q -nologo
dotnet build stubs/PatchServer -c Release -o run/server -v q -nologo
rm -rf run/release run/client
mkdir -p run/release/data/glogic run/client
cc -o run/release/MiniA.exe stubs/minia.c
printf '[game]\nserver=patch\nrevision=2\n' > run/release/param.ini
printf 'glogic revision 2\n' > run/release/data/glogic/glogic.rcc
printf '[option]\nresolution=1280x720\n' > run/release/option.ini
cp run/build/* run/client/
cp run/release/MiniA.exe run/client/
printf '[game]\nserver=patch\nrevision=1\n' > run/client/param.ini
printf '[option]\nresolution=1920x1080\n' > run/client/option.ini
mono run/server/PatchServer.exe "$base" run/release R2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do curl -sf "${base}manifest.json" -o run/client/launcher.manifest.json && break; sleep 0.2; done
export DORSADEX_PATCH_BASE=$base FONTCONFIG_FILE=$PWD/stubs/fonts.conf
cd run/client
if [ -n "${DISPLAY:-}" ]; then mono "DorsaDex RAN Launcher.exe"; else xvfb-run -a mono "DorsaDex RAN Launcher.exe"; fi
