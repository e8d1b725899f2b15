#!/bin/bash
# Test fixture for the FTP tests: pyftpdlib on 127.0.0.1:2121, user szuser / szpass with its own
# writable folder /var/lib/solrazo-ci/ftp. curl, which the app copies FTP files with, comes along.
# Run as root; safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

python3 -c 'import pyftpdlib' 2>/dev/null && command -v curl >/dev/null \
    || apt-get install -y --no-install-recommends python3-pyftpdlib curl

dir=/var/lib/solrazo-ci/ftp
mkdir -p "$dir/root"
listening() { (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null; }
if ! listening; then
    # The system python3, which has the Debian package.
    nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u szuser -P szpass -d "$dir/root" -w \
        >"$dir/ftp.log" 2>&1 &
fi
for _ in $(seq 50); do listening && break; sleep 0.2; done
listening || { echo "the FTP server did not start" >&2; exit 1; }
echo "FTP listening on 127.0.0.1:2121"
