#!/bin/sh
# Builds, starts FMServer (stubs/FMServer) in the background and the app on the stand-in Android host
# (stubs/AndroidHost) in the foreground, then stops FMServer when the app ends.
# Settings: FM_SERVER_PORT (default 5080), FM_PROXY_PORT (version-file proxy, default 5081), FM_CAMERA_PORT
# (360-degree camera, default 5082), FM_DATA (default ~/.fmapp).
set -e
cd "$(dirname "$0")"
dotnet build FM.sln -nologo -v q >&2
port=${FM_SERVER_PORT:-5080}
proxy=${FM_PROXY_PORT:-5081}
camera=${FM_CAMERA_PORT:-5082}
log=$(mktemp)
FM_SERVER_PORT=$port FM_PROXY_PORT=$proxy FM_CAMERA_PORT=$camera dotnet stubs/FMServer/bin/Debug/net10.0/FMServer.dll </dev/null >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
trap 'exit 130' INT TERM
until grep -q listening "$log"; do
    kill -0 $server 2>/dev/null || { cat "$log" >&2; exit 1; }
    sleep 0.2
done
# Only the version file (at the fixed address App names) goes through the proxy; the FM server is called directly.
FM_SERVER=http://127.0.0.1:$port/ FM_CAMERA=127.0.0.1:$camera http_proxy=http://127.0.0.1:$proxy no_proxy=127.0.0.1,localhost \
    dotnet stubs/AndroidHost/bin/Debug/net10.0/AndroidHost.dll
