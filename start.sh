#!/usr/bin/env bash
# Starts the launcher with its stand-ins: the game client (stubs/game) in the launcher's
# Eelwick-Client-Windows folder, and the update site (stubs/update-site) on https://localhost:$PORT/,
# which offers that client as a release numbered by the time. The launcher's build embeds the site.
set -e
cd "$(dirname "$0")"
port=${PORT:-5443}
dotnet build stubs/game
dotnet build stubs/update-site
mkdir -p src/bin/Debug/net48
cp -rT stubs/game/bin/client src/bin/Debug/net48/Eelwick-Client-Windows
(cd stubs/update-site && exec dotnet bin/Debug/net10.0/UpdateSite.dll ../game/bin/client "$(date +%s)" "$port") &
trap "kill $!" EXIT
for i in $(seq 60); do curl -skf "https://localhost:$port/releases/stable.manifest" >/dev/null && break; sleep 1; done
cert-sync --user stubs/update-site/keys/cert.pem
dotnet build src -p:UpdateOrigin="https://localhost:$port/" -p:UpdatePublicKey="$PWD/stubs/update-site/keys/public.xml"
mono src/bin/Debug/net48/Eelwick.exe
