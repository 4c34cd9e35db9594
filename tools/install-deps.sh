#!/usr/bin/env bash
# Installs what the build, the tests and the program need on a Debian machine:
# Mono (runs the net48 program and tests), Xvfb (a screen for Windows Forms), libgdiplus, xdg-utils,
# and the engine, rclone 1.67 or later, from Debian's unstable suite at low priority.
set -e
export DEBIAN_FRONTEND=noninteractive
if [ ! -f /etc/apt/sources.list.d/sid.sources ]; then
    uri=$(awk '/^URIs:/ && $2 !~ /security/ { print $2; exit }' /etc/apt/sources.list.d/debian.sources)
    cat > /etc/apt/sources.list.d/sid.sources <<SRC
Types: deb
URIs: $uri
Suites: sid
Components: main
Signed-By: /usr/share/keyrings/debian-archive-keyring.gpg
SRC
    printf 'Package: *\nPin: release n=sid\nPin-Priority: 100\n' > /etc/apt/preferences.d/sid-low
fi
apt-get update -q
apt-get install -y -q mono-devel xvfb xauth libgdiplus xdg-utils
apt-get install -y -q -t sid rclone
