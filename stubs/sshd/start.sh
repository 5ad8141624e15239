#!/bin/bash
# Not a stand-in: sets up the real OpenSSH sshd (Debian openssh-server) on 127.0.0.1:22, the port the code fixes, and
# makes a login user for the tests. Run as root; starting sshd again when it runs is a no-op.
# Usage: start.sh <user> <password> [<folders put first on the user's PATH, ':'-separated>]
set -e
user="$1"; password="$2"; pathfirst="$3"
[ -x /usr/sbin/sshd ] || apt-get install -y --no-install-recommends openssh-server
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
mkdir -p "$home/.ssh"
if [ -n "$pathfirst" ]; then
    echo "PATH=$pathfirst:/usr/local/bin:/usr/bin:/bin:/usr/sbin:/sbin" > "$home/.ssh/environment"
else
    rm -f "$home/.ssh/environment"
fi
chown -R "$user:" "$home/.ssh"
chmod 700 "$home/.ssh"
mkdir -p /etc/ssh/sshd_config.d /run/sshd
conf='ListenAddress 127.0.0.1\nPort 22\nPasswordAuthentication yes\nKbdInteractiveAuthentication yes\nPermitUserEnvironment yes\n'
changed=no
[ "$(cat /etc/ssh/sshd_config.d/igor.conf 2>/dev/null)" = "$(printf "$conf")" ] || { printf "$conf" > /etc/ssh/sshd_config.d/igor.conf; changed=yes; }
ssh-keygen -A >/dev/null
# an sshd that runs (e.g. started by the package's install) re-reads its settings when they changed
pid=$(cat /run/sshd.pid 2>/dev/null || true)
if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then
    [ $changed = no ] || kill -HUP "$pid"
else
    /usr/sbin/sshd
fi
