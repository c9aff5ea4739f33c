#!/usr/bin/env bash
# Stand-in for the game client: lays out a fake install in DIR (DIR/element/elementclient.exe marks
# the install, DIR/element/elementclient is a copy of /bin/sleep so `DIR/element/elementclient 600`
# runs as a process named elementclient, DIR/element/userdata/currentserver.ini names the realm).
# Usage: stubs/make-fake-game.sh DIR [realm name] [realm address]
set -euo pipefail
dir=${1:?usage: make-fake-game.sh DIR [realm] [address]}
mkdir -p "$dir/element/userdata"
: > "$dir/element/elementclient.exe"
cp /bin/sleep "$dir/element/elementclient"
printf '[Server]\r\nCurrentServer=%s\r\nCurrentServerAddress=%s\r\n' "${2:-Realm 1 - Jade}" "${3:-127.0.0.1:29000}" > "$dir/element/userdata/currentserver.ini"
echo "fake game in $dir/element (start it with: $dir/element/elementclient 600)"
