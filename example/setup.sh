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
# the stand-in Mac runtime's disk images (a disk image here is a zip), named as the Mac code asks for them
mac="$root/stubs/runtime/mac"
runner_dmg=$(grep -o 'Mac-[A-Za-z]*Runner-Release\.dmg' "$root/src/Igor/MacUtils.cs" | head -1)
runner_app=$(grep -o '/[A-Za-z]* Runner\.app' "$root/src/Igor/MacUtils.cs" | head -1 | cut -c2-)
mkdmg() { # <image> <app> <executable name> <executable>
    local tmp; tmp=$(mktemp -d)
    mkdir -p "$tmp/$2/Contents/MacOS" && cp -p "$4" "$tmp/$2/Contents/MacOS/$3"
    (cd "$tmp" && rm -f "$mac/$1" && zip -qryXD "$mac/$1" "$2")
    rm -rf "$tmp"
}
mkdmg "$runner_dmg" "$runner_app" Mac_Runner "$mac/runner"
mkdmg Application-Oven-1.0.dmg "Application Oven.app" "Application Oven" "$mac/app-oven"
# the Android keystore named by the preferences (the stand-in Gradle only needs it to exist)
[ -f "$work/android.keystore" ] || head -c 256 /dev/urandom > "$work/android.keystore"
# the console SDK stand-in's Target Manager library
bash "$root/stubs/switch-sdk/setup.sh"
# a 1x1 PNG
echo iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg== | base64 -d > "$root/example/game/icon.png"
# the UWP target: the runtime's temporary signing certificate, the kernel32 stand-in library and the
# package options the IDE leaves in the project's cache folder
uap="$root/stubs/runtime/WindowsUAP"
if [ ! -f "$uap/WinUAPRunner_Temp.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$uap/temp.key" -out "$uap/WinUAPRunner_Temp.cer" -days 3650 -subj "/CN=Example Publisher" 2>/dev/null
    openssl pkcs12 -export -inkey "$uap/temp.key" -in "$uap/WinUAPRunner_Temp.cer" -out "$uap/WinUAPRunner_Temp.pfx" -passout pass: && rm "$uap/temp.key"
fi
lib="$root/stubs/winuwp/lib"
if [ ! "$lib/libkernel32.dll.so" -nt "$root/stubs/winuwp/kernel32.c" ]; then
    mkdir -p "$lib" && gcc -shared -fPIC -O2 -o "$lib/libkernel32.dll.so" "$root/stubs/winuwp/kernel32.c" -lcrypto && ln -sf libkernel32.dll.so "$lib/libKernel32.Dll.so"
fi
mkdir -p "$work/cache/Example_cache" && cp "$root/example/winuwp-package-options.json" "$work/cache/Example_cache/PackageOptions.json"
for f in variables.json macros.json devices.json ps4-devkit.json preferences.json mac-target.json ios-target.json tvos-target.json; do
    sed -e "s#@ROOT@#$root#g" -e "s#@WORK@#$work#g" -e "s#@SSHUSER@#$sshuser#g" -e "s#@MACUSER@#$macuser#g" "$root/example/$f" > "$work/$f"
done
# the stand-in Target Manager's targets: the devkit of this work folder
cp "$work/ps4-devkit.json" "$root/stubs/ps4-sdk/tools/Tools/Target Manager Server/targets.json"
echo "$work/variables.json"
