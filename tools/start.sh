#!/usr/bin/env bash
# Starts the drive server stand-in (stubs/DriveServer) on this machine and the program against
# it, under Xvfb unless a display is set. The stand-in's folder and its one login are kept in
# $TELTALOR_DRIVE (default ~/teltalor-drive); sign in through the wizard with that login.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
drive=${TELTALOR_DRIVE:-$HOME/teltalor-drive}
port=${TELTALOR_PORT:-8080}
user=${TELTALOR_USER:-demo}
pass=${TELTALOR_PASS:-demo}

dotnet build -v q "$top/src"
dotnet build -v q "$top/stubs/DriveServer"

mkdir -p "$drive/data/$user" "$drive/updates"
[ -f "$drive/users.txt" ] || echo "$user:$pass" > "$drive/users.txt"
mono "$top/stubs/DriveServer/bin/DriveServer.exe" --port "$port" --data "$drive/data" \
    --users "$drive/users.txt" --updates "$drive/updates" &
server=$!
trap 'kill $server 2>/dev/null' EXIT

# The program's data folder (TELTALOR_TEST_DATA_DIR moves it) points at the stand-in.
data=${TELTALOR_TEST_DATA_DIR:-${XDG_DATA_HOME:-$HOME/.local/share}/Teltalor}
mkdir -p "$data"
touch "$data/settings.txt"
sed -i '/server_url=/d' "$data/settings.txt"
echo "server_url=http://127.0.0.1:$port/webdav" >> "$data/settings.txt"

# Notepad and File Explorer are Windows programs; their stand-ins hand on to xdg-open.
export PATH="$top/stubs/bin:$PATH"
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
    mono "$top/src/bin/Debug/net48/Teltalor.exe" "$@"
else
    xvfb-run -a mono "$top/src/bin/Debug/net48/Teltalor.exe" "$@"
fi
