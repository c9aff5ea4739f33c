#!/bin/sh
# Stand-in for the launcher (Respawn.exe) in updater runs: it answers the updater's health
# handshake by writing LUMEN_UPDATE_HEALTH_TOKEN, exactly and with no newline, into the file
# LUMEN_UPDATE_HEALTH_PATH, and notes each start (with LUMEN_UPDATE_RECOVERED) in launcher.log
# beside itself.
here=$(dirname "$0")
echo "launcher started recovered=${LUMEN_UPDATE_RECOVERED:-0} version=$(cat "$here/version.txt" 2>/dev/null)" >> "$here/launcher.log"
if [ -n "$LUMEN_UPDATE_HEALTH_PATH" ] && [ -n "$LUMEN_UPDATE_HEALTH_TOKEN" ]; then
    printf '%s' "$LUMEN_UPDATE_HEALTH_TOKEN" > "$LUMEN_UPDATE_HEALTH_PATH"
fi
sleep 1
