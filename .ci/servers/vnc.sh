#!/bin/bash
# Test fixture for the VNC tests: two TigerVNC X servers on loopback.
#   127.0.0.1:5901  VNC password vncpass1
#   127.0.0.1:5902  no password
# The tests read what reaches a display with xev (x11-utils) and xclip; xsetroot gives the
# displays an arrow cursor to send.
# Run as root; safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

command -v Xvnc >/dev/null || apt-get install -y --no-install-recommends tigervnc-standalone-server tigervnc-tools
command -v xev >/dev/null && command -v xclip >/dev/null && command -v xsetroot >/dev/null \
    || apt-get install -y --no-install-recommends x11-utils xclip x11-xserver-utils

dir=/var/lib/solrazo-ci/vnc
mkdir -p "$dir"
[ -f "$dir/passwd" ] || echo vncpass1 | vncpasswd -f > "$dir/passwd"
chmod 600 "$dir/passwd"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { # display port security...
    local display=$1 port=$2; shift 2
    listening "$port" && return 0
    nohup Xvnc ":$display" -rfbport "$port" -interface 127.0.0.1 -geometry 800x600 -depth 24 -nolisten tcp -BlacklistThreshold 1000 "$@" \
        >"$dir/xvnc$display.log" 2>&1 &
    for _ in $(seq 50); do listening "$port" && break; sleep 0.2; done
    listening "$port" || { echo "Xvnc :$display did not start" >&2; exit 1; }
    echo "Xvnc listening on 127.0.0.1:$port"
}
start 51 5901 -SecurityTypes VncAuth -PasswordFile "$dir/passwd"
start 52 5902 -SecurityTypes None
for display in 51 52; do DISPLAY=:$display xsetroot -cursor_name left_ptr; done
