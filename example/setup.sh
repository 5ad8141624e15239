#!/bin/bash
# Makes what the example needs and git does not keep: the runner zips of the stand-in runtime, the
# game's icon, and the build-variables, macros and devices files with this checkout's paths and the user
# folder (SSH keys) under example/work/ (or under $1 when given).
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
work="${1:-$root/example/work}"
mkdir -p "$work/temp" "$work/user"
work="$(cd "$work" && pwd)"
# the SSH login users of this checkout (stubs/sshd/start.sh makes them): the remote Linux machine and the stand-in Mac
id=$(printf %s "$root" | md5sum | cut -c1-6)
sshuser="igor$id"; macuser="mac$id"
rt="$root/stubs/runtime/linux"
for d in . arm64 armv7; do
    mkdir -p "$rt/$d"
    (cd "$rt" && rm -f "$d/runner.zip" && zip -q -j "$d/runner.zip" runner && echo "runner map" > runner.map && zip -q -j "$d/runner.zip" runner.map && rm runner.map)
done
# the Android keystore named by the preferences (the stand-in Gradle only needs it to exist)
[ -f "$work/android.keystore" ] || head -c 256 /dev/urandom > "$work/android.keystore"
# a 1x1 PNG
echo iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg== | base64 -d > "$root/example/game/icon.png"
for f in variables.json macros.json devices.json ps4-devkit.json preferences.json; do
    sed -e "s#@ROOT@#$root#g" -e "s#@WORK@#$work#g" -e "s#@SSHUSER@#$sshuser#g" -e "s#@MACUSER@#$macuser#g" "$root/example/$f" > "$work/$f"
done
# the stand-in Target Manager's targets: the devkit of this work folder
cp "$work/ps4-devkit.json" "$root/stubs/ps4-sdk/tools/Tools/Target Manager Server/targets.json"
echo "$work/variables.json"
