#!/bin/bash
# Test fixture for the Telnet tests: busybox telnetd on 127.0.0.1:2323 with busybox's own login,
# so szuser / szpass (made by ssh.sh, or here) signs in at "login:" and "Password:".
# Run as root; safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

[ -x /bin/busybox ] && /bin/busybox --list 2>/dev/null | grep -qx telnetd \
    || apt-get install -y --no-install-recommends busybox-static

id szuser >/dev/null 2>&1 || useradd -m -s /bin/bash szuser
# SHA-512, which busybox's login can check (Debian's default yescrypt it cannot).
grep -q '^szuser:\$6\$' /etc/shadow || echo 'szuser:szpass' | chpasswd -c SHA512

dir=/var/lib/solrazo-ci/telnet
mkdir -p "$dir"
# busybox picks the applet from the program's name.
ln -sf /bin/busybox "$dir/login"

listening() { (exec 3<>/dev/tcp/127.0.0.1/2323) 2>/dev/null; }
if ! listening; then
    # Without -F telnetd goes into the background by itself.
    /bin/busybox telnetd -p 2323 -b 127.0.0.1 -l "$dir/login"
fi
for _ in $(seq 50); do listening && break; sleep 0.2; done
listening || { echo "telnetd did not start" >&2; exit 1; }
echo "telnetd listening on 127.0.0.1:2323"
