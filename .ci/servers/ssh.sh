#!/bin/bash
# Test fixture for the terminal and tunnel tests: two OpenSSH servers on loopback.
#   127.0.0.1:2222  the target: user szuser / szpass, password and key sign-in, forwarding allowed
#   127.0.0.1:2223  the jump host: same user, host keys of its own
# The client key pair for the key-file job is /var/lib/solrazo-ci/ssh/id_ed25519 (and .pub).
# Run as root; safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

[ -x /usr/sbin/sshd ] || apt-get install -y --no-install-recommends openssh-server openssh-client

# The test user. SHA-512 hashes, so busybox's login (telnet.sh) can check the same password.
id szuser >/dev/null 2>&1 || useradd -m -s /bin/bash szuser
echo 'szuser:szpass' | chpasswd -c SHA512

dir=/var/lib/solrazo-ci/ssh
mkdir -p "$dir" /run/sshd
chmod 755 /var/lib/solrazo-ci "$dir"
[ -f "$dir/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C solrazo-ci -f "$dir/id_ed25519"
chmod 600 "$dir/id_ed25519"
home=$(getent passwd szuser | cut -d: -f6)
install -d -m 700 -o szuser -g szuser "$home/.ssh"
grep -qxF "$(cat "$dir/id_ed25519.pub")" "$home/.ssh/authorized_keys" 2>/dev/null \
    || cat "$dir/id_ed25519.pub" >> "$home/.ssh/authorized_keys"
chown szuser:szuser "$home/.ssh/authorized_keys"
chmod 600 "$home/.ssh/authorized_keys"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

for port in 2222 2223; do
    [ -f "$dir/host-$port" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host-$port"
    cat > "$dir/sshd-$port.conf" <<CONF
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host-$port
PidFile $dir/sshd-$port.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
PermitRootLogin no
AllowUsers szuser
AllowTcpForwarding yes
PermitTunnel no
X11Forwarding no
PrintMotd no
Subsystem sftp /usr/lib/openssh/sftp-server
CONF
    if ! listening "$port"; then
        /usr/sbin/sshd -f "$dir/sshd-$port.conf" -E "$dir/sshd-$port.log"
    fi
done

for port in 2222 2223; do
    for _ in $(seq 50); do listening "$port" && break; sleep 0.2; done
    listening "$port" || { echo "sshd on $port did not start" >&2; cat "$dir/sshd-$port.log" >&2; exit 1; }
done
echo "sshd listening on 127.0.0.1:2222 and 127.0.0.1:2223"
