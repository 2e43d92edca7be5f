#!/usr/bin/env bash
# Builds and starts the web shop: the agent library stand-in, the settings registry, the
# backend service stand-ins, fastcgi-mono-server4 for OnlineShopCS/src and nginx on
# 127.0.0.1:8080. With a command as arguments, runs it once the shop answers and then stops;
# without, serves until interrupted. Stops what it started when it ends.
set -eu
cd "$(dirname "$0")"
root=$PWD
make build
mkdir -p .run/nginx
rm -rf .run/registry && cp -r OnlineShopCS/registry .run/registry
export MONO_REGISTRY_PATH=$root/.run/registry
export LD_LIBRARY_PATH=$root/stubs/softwaretelemetry${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export SOFTWARETELEMETRY_LOG=${SOFTWARETELEMETRY_LOG:-$root/.run/telemetry.log}

trap 'trap "" INT TERM; kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'trap "" INT TERM; exit 130' INT TERM
mono stubs/shopservices/bin/Debug/net48/ShopServices.exe &
fastcgi-mono-server4 /applications=/:"$root/OnlineShopCS/src" /socket=tcp:127.0.0.1:9000 > .run/fastcgi.log 2>&1 &
nginx -p "$root/" -c "$root/OnlineShopCS/nginx.conf" -e stderr &

for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/WebShop.aspx && break
    sleep 1
done
echo "WebShop:      http://127.0.0.1:8080/WebShop.aspx"
echo "AJAX handler: http://127.0.0.1:8080/OnlineShopCS/AJAXHandler.ashx"
echo "Options:      http://127.0.0.1:8080/SoftwareTelemetrySampleCS/Options.aspx"
echo "Telemetry log: $SOFTWARETELEMETRY_LOG"
if [ $# -gt 0 ]; then
    "$@"
else
    wait
fi
