#!/usr/bin/env bash
# One command to try the launcher here: builds everything, starts the stand-in server (stubs/server)
# and starts the launcher under Xvfb with the launcher.json that the server writes. The launcher
# runs from .run/launcher with its user data in .run/data and the game folder .run/game, which
# starts empty. Arguments are passed on to the launcher (for example --startup).
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD run=$PWD/.run port=${PORT:-5443} need=""
for tool in mono:mono-complete Xvfb:xvfb chromium:chromium cert-sync:ca-certificates-mono icewm:icewm; do command -v "${tool%%:*}" >/dev/null || need+=" ${tool#*:}"; done
if [ -n "$need" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi
dotnet build Velneria.sln -nologo -v q
mkdir -p "$run/launcher" "$run/data/MuVelneria" "$run/game"
cp -r TalroNex/bin/Debug/net48/. "$run/launcher/"
export XDG_DATA_HOME=$run/data
[ -f "$run/data/MuVelneria/installation.txt" ] || printf %s "$run/game" > "$run/data/MuVelneria/installation.txt"
dotnet stubs/server/bin/Debug/net10.0/Velneria.StubServer.dll --port "$port" --state "$run/server" --client stubs/server/client \
  --launcher "$run/launcher/Mu Velneria Season6.exe" --out "$run/launcher/launcher.json" ${TEST_PAYMENTS:+--test-payments} &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
until curl -sfk "https://localhost:$port/api/status" >/dev/null; do kill -0 $server; sleep 0.5; done
cert-sync --user "$run/server/cert.pem" >/dev/null
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  # icewm gives the display a window manager and a system tray (the launcher's tray icon).
  sleep 1; icewm >/dev/null 2>&1 &
fi
# The sound device: an ALSA output that discards, so that the alerts' sound returns.
echo 'pcm.!default { type null }' > "$run/alsa.conf"
# A copy of the exe elsewhere (the self-update helper) loads the Win32 stand-ins from the launcher folder.
export LD_LIBRARY_PATH=$run/launcher${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} MONO_IOMAP=all VELNERIA_WEBVIEW2_BROWSER=${VELNERIA_WEBVIEW2_BROWSER:-chromium --ignore-certificate-errors} ALSA_CONFIG_PATH=$run/alsa.conf
cd "$run/launcher" && mono "Mu Velneria Season6.exe" "$@"
