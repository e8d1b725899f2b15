#!/bin/bash
# Test fixture for the saved-password tests: a private D-Bus session bus with an unlocked
# gnome-keyring on it, no network involved.
#   bus:      unix:path=/var/lib/solrazo-ci/keyring/bus (the tests connect here, whatever the
#             environment's own session bus is)
#   keyring:  "login", the default collection, unlocked with the password szkeyring
# The bus only admits the user that started it, so the tests must run as the same user (root in CI).
# Run as root; safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

command -v dbus-daemon >/dev/null && command -v gnome-keyring-daemon >/dev/null \
    || apt-get install -y --no-install-recommends dbus gnome-keyring

dir=/var/lib/solrazo-ci/keyring
bus="unix:path=$dir/bus"

# The name is checked first: a call to org.freedesktop.secrets while nobody owns it would have the
# bus start a keyring of its own, a locked one.
answering() {
    dbus-send --bus="$bus" --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus \
        org.freedesktop.DBus.NameHasOwner string:org.freedesktop.secrets 2>/dev/null | grep -q 'boolean true' &&
    dbus-send --bus="$bus" --print-reply --dest=org.freedesktop.secrets /org/freedesktop/secrets \
        org.freedesktop.Secret.Service.ReadAlias string:default 2>/dev/null | grep -q 'collection/login'
}

if answering; then echo "keyring already answering on $bus"; exit 0; fi

# A bus left from an earlier run without its keyring is stopped; the keyring quits with its bus.
[ -f "$dir/dbus.pid" ] && kill "$(cat "$dir/dbus.pid")" 2>/dev/null || true
rm -rf "$dir"
mkdir -p "$dir/home" "$dir/run"
chmod 700 "$dir/run"

dbus-daemon --session --address="$bus" --fork --print-pid > "$dir/dbus.pid"

# --unlock reads the password on stdin and creates the login keyring with it when there is none;
# it is also the default collection.
(
    export DBUS_SESSION_BUS_ADDRESS="$bus" HOME="$dir/home" XDG_DATA_HOME="$dir/home/.local/share" \
        XDG_RUNTIME_DIR="$dir/run"
    printf 'szkeyring' | gnome-keyring-daemon --unlock --components=secrets --daemonize > "$dir/keyring.env"
)

for _ in $(seq 50); do answering && break; sleep 0.2; done
answering || { echo "gnome-keyring did not start on $bus" >&2; exit 1; }
echo "gnome-keyring answering on $bus"
