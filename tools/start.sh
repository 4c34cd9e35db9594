#!/usr/bin/env bash
# Starts the drive server stand-in (stubs/DriveServer) on this machine and the program against
# it, under Xvfb unless a display is set. The stand-in's folder and its one login are kept in
# $TELTALOR_DRIVE (default ~/teltalor-drive); sign in through the wizard with that login.
set -e
# Without a display the whole script runs under Xvfb, so a program the first one restarts keeps it.
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
top=$(cd "$(dirname "$0")/.." && pwd)
drive=${TELTALOR_DRIVE:-$HOME/teltalor-drive}
port=${TELTALOR_PORT:-8080}
user=${TELTALOR_USER:-demo}
pass=${TELTALOR_PASS:-demo}

dotnet build -v q "$top/src"
dotnet build -v q "$top/stubs/DriveServer"

# The program's data folder (TELTALOR_TEST_DATA_DIR moves it).
data=${TELTALOR_TEST_DATA_DIR:-${XDG_DATA_HOME:-$HOME/.local/share}/Teltalor}
# Whether a program holds running.lock (Program.TakeTheTray locks it).
held() {
    inode=$(stat -c %i "$data/running.lock" 2>/dev/null || echo none)
    awk -v i="$inode" '$6 ~ ":" i "$" { found = 1 } END { exit !found }' /proc/locks
}
# A start while the program runs only hands it this start's path; the stand-in already serves.
handOn=0
held && handOn=1

if [ $handOn = 0 ]; then
    mkdir -p "$drive/data/$user" "$drive/updates"
    [ -f "$drive/users.txt" ] || echo "$user:$pass" > "$drive/users.txt"
    mono "$top/stubs/DriveServer/bin/DriveServer.exe" --port "$port" --data "$drive/data" \
        --users "$drive/users.txt" --updates "$drive/updates" &
    server=$!
    trap 'kill $server 2>/dev/null' EXIT

    # The program's settings point at the stand-in.
    mkdir -p "$data"
    touch "$data/settings.txt"
    sed -i '/server_url=/d' "$data/settings.txt"
    echo "server_url=http://127.0.0.1:$port/webdav" >> "$data/settings.txt"
fi

# Notepad and File Explorer are Windows programs; their stand-ins hand on to xdg-open.
export PATH="$top/stubs/bin:$PATH"
export MONO_IOMAP=all
mono "$top/src/bin/Debug/net48/Teltalor.exe" "$@" || true

# A restart or an update starts the next program before this one quits: the stand-in serves
# on while a program holds the lock, giving the next one a few seconds to take it.
free=0
while [ $handOn = 0 ] && [ $free -lt 5 ]; do
    if held; then free=0; else free=$((free + 1)); fi
    sleep 1
done
