#!/usr/bin/env bash
# The maker-services stand-in (stubs/services/services.py: install count, reviews, update feed) on
# 127.0.0.1:8089. Idempotent: a stand-in already listening there is left running.
set -e
cd "$(dirname "$0")/../.."
command -v python3 >/dev/null || apt-get install -y -qq --no-install-recommends python3 >/dev/null
if ! (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null; then
    nohup python3 stubs/services/services.py --port 8089 >/tmp/solrazo-services.log 2>&1 &
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null && break; sleep 0.2; done
fi
(exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null && echo "services stand-in on 127.0.0.1:8089"
