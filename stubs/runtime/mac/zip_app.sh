#!/bin/bash
# Stand-in for the runtime's zip_app.sh (Igor fills in the ${...} values): zips the made app in the output folder into
# <name>.app.zip beside it.
out=${YYMacOutputDir}
name="${YYMacDisplayName}"
cd "$out" && rm -f "$name.app.zip" && ditto -c -k --sequesterRsrc --keepParent "$name.app" "$name.app.zip"
