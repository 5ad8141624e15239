#!/bin/bash
# Stand-in for the runtime's dmg_app.sh (Igor fills in the ${...} values; a name with spaces comes quoted): makes
# <name>.dmg in the output folder from the app with the runtime's create-dmg, with the installer background if one was sent.
out=${YYMacOutputDir}
name=${YYMacDisplayName}
work=${YYDMGInstallDir}
rm -rf "$work/src" && mkdir -p "$work/src" && cp -R "$out/$name.app" "$work/src/" || exit 1
background=()
[ -f "$out/${YYMacInstallerBackgroundName}" ] && background=(--background "$out/${YYMacInstallerBackgroundName}")
rm -f "$out/$name.dmg"
bash "$work/create-dmg" --volname "$name" "${background[@]}" --icon "$name.app" 150 200 --app-drop-link 450 200 "$out/$name.dmg" "$work/src"
