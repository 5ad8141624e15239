#!/bin/bash
# Stand-in for the runtime's iconcreate.sh: makes the app's .icns (second argument) from the 512x512 PNG (first), an
# icns holding the PNG as its one ic09 entry.
mkdir -p "$(dirname "$2")"
python3 - "$1" "$2" <<'PY'
import struct, sys
data = open(sys.argv[1], 'rb').read()
entry = b'ic09' + struct.pack('>I', len(data) + 8) + data
open(sys.argv[2], 'wb').write(b'icns' + struct.pack('>I', len(entry) + 8) + entry)
PY
