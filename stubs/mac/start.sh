#!/bin/bash
# Not a stand-in: makes this checkout's stand-in Mac, a login user on the local sshd (stubs/sshd/start.sh) whose PATH, in
# login shells too, starts with the Mac's commands in this folder. Run as root; the password is the example's.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
user="mac$(printf %s "$root" | md5sum | cut -c1-6)"
password=$(python3 -c 'import json, sys; print(json.load(open(sys.argv[1]))["password"])' "$root/example/mac-target.json")
"$root/stubs/sshd/start.sh" "$user" "$password" "$here"
home=$(getent passwd "$user" | cut -d: -f6)
echo "PATH=\"$here:\$PATH\"" > "$home/.bash_profile"
chown "$user:" "$home/.bash_profile"
echo "$user"
