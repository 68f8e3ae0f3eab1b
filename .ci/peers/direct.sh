#!/usr/bin/env bash
# Starts the stand-in for belsarel.com's update, install-count and review service
# (stubs/direct-service/server.py) on 127.0.0.1:8089, unless it already answers there.
set -euo pipefail
cd "$(dirname "$0")/../.."
export DEBIAN_FRONTEND=noninteractive
apt-get -o DPkg::Lock::Timeout=600 install -y -qq python3 python3-cryptography >/dev/null

answers() { (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null; }
if ! answers; then
  setsid nohup /usr/bin/python3 stubs/direct-service/server.py 8089 >/tmp/direct-service.log 2>&1 < /dev/null &
fi
for _ in $(seq 1 100); do
  answers && exit 0
  sleep 0.2
done
echo "direct: the stand-in service did not start, see /tmp/direct-service.log" >&2
exit 1
