#!/bin/bash
# Stand-in for the runtime's install_dmg.sh and install_app_oven.sh (Igor fills in the ${...} values): asks for the disk
# image (CopyDMG) until the install folder holds it with the right MD5, then installs its app from it and says Done.
dir="${YYMacInstallDir}"
dmg="$dir/${YYMacDMGName}"
mkdir -p "$dir"
if [ ! -f "$dmg" ] || [ "$(md5 -q "$dmg")" != "${YYMacDMGMD5}" ]; then
    echo CopyDMG
    exit 0
fi
mnt=$(mktemp -d) && hdiutil attach -mountpoint "$mnt" "$dmg" > /dev/null || exit 1
for app in "$mnt"/*.app; do
    rm -rf "$dir/$(basename "$app")" && cp -R "$app" "$dir/" || exit 1
done
hdiutil detach "$mnt" > /dev/null
echo Done
