#!/usr/bin/env bash
# Stand-in for Azure blob storage: Azurite (npm package "azurite"), the blob service only, on
# 127.0.0.1:10000 with its well-known development account (devstoreaccount1). The telemetry upload and
# the file-content upload (the SAS URL Puerto hands out) write here. Installs Azurite with npm into this
# folder when missing (package.json and package-lock.json pin it), starts it in the background with its
# data in a temp folder, and waits until it answers. Already running: does nothing.
#   bash stubs/azurite/start-azurite.sh        stop: kill "$(cat /tmp/garrera-azurite/pid)"
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
data="${GARRERA_AZURITE_DIR:-/tmp/garrera-azurite}"
port=10000

answers() { curl -s -o /dev/null "http://127.0.0.1:$port/devstoreaccount1?comp=list"; }

if answers; then
    echo "Azurite already answers on 127.0.0.1:$port"
    exit 0
fi
if [ ! -x "$here/node_modules/.bin/azurite-blob" ]; then
    (cd "$here" && npm ci --no-audit --no-fund --loglevel=error)
fi
mkdir -p "$data"
nohup "$here/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$port" --location "$data" \
    --silent --loose --skipApiVersionCheck --disableTelemetry >"$data/azurite.log" 2>&1 &
echo $! >"$data/pid"
for _ in $(seq 1 60); do
    if answers; then
        echo "Azurite answers on 127.0.0.1:$port (data in $data)"
        exit 0
    fi
    sleep 0.5
done
echo "Azurite did not start; see $data/azurite.log" >&2
exit 1
