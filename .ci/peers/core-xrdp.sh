#!/usr/bin/env bash
# Peers of the Core tests: Debian's xrdp on 127.0.0.1, port 3389 offering TLS (negotiate) and
# port 3390 with standard RDP security only (security_layer=rdp), for CertificateProbe.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
command -v xrdp >/dev/null || apt-get -o DPkg::Lock::Timeout=600 install -y -qq xrdp ssl-cert >/dev/null
mkdir -p /run/xrdp/sockdir /var/log/core-xrdp

start() { # port security_layer
  local port=$1 layer=$2 ini=/etc/xrdp/core-xrdp-$1.ini
  if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then return; fi
  sed -e "s|^port=3389$|port=tcp://127.0.0.1:$port|" -e "s|^security_layer=.*|security_layer=$layer|" \
      -e "s|^LogFile=.*|LogFile=/var/log/core-xrdp/xrdp-$port.log|" /etc/xrdp/xrdp.ini > "$ini"
  setsid nohup xrdp --nodaemon --config "$ini" >/var/log/core-xrdp/stdout-$port.log 2>&1 < /dev/null &
}
start 3389 negotiate
start 3390 rdp

for port in 3389 3390; do
  for _ in $(seq 1 60); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.5
  done
  (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || { echo "xrdp on $port did not start" >&2; cat /var/log/core-xrdp/*-$port.log >&2; exit 1; }
done
