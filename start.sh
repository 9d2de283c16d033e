#!/usr/bin/env bash
# Starts RENBEMEX Convert on this machine: builds it, starts the stand-ins of stubs/ on 127.0.0.1,
# points UpdateUrl and ApiUrl at them for this run only, makes the folders that the installer
# makes, and runs the exe under mono from its own folder (under xvfb-run when there is no display).
set -e
cd "$(dirname "$0")"
UPDATE_PORT=${UPDATE_PORT:-8461}
API_PORT=${API_PORT:-8462}

dotnet build src -nologo -v q
app=src/bin/Debug/net48

python3 stubs/update_server.py "$UPDATE_PORT" stubs/updates &
update_pid=$!
python3 stubs/service_api.py "$API_PORT" &
api_pid=$!
trap 'kill $update_pid $api_pid 2>/dev/null' EXIT

sed -e "s#https://updates.example/#http://127.0.0.1:$UPDATE_PORT/#" \
    -e "s#https://service-api.example/velvefen/api.php#http://127.0.0.1:$API_PORT/velvefen/api.php#" \
    src/App.config > "$app/VelveFen.exe.config"

mkdir -p "$HOME/RENBEMEX Convert/Log Files" "$HOME/RENBEMEX Convert/Completed ZIPs" "$HOME/RENBEMEX Convert/No Coupon ZIPs"

cd "$app"
if [ -n "$DISPLAY" ]; then
    MONO_IOMAP=all mono VelveFen.exe
else
    MONO_IOMAP=all xvfb-run -a mono VelveFen.exe
fi
