#!/usr/bin/env bash
# VNC peers on 127.0.0.1: x11vnc on an Xvfb display :91 (5901 without a password or pointer
# shape, 5902 with the VncAuth password "secret8", 5903 with the pointer shape and resizable
# through its remote-control property X11VNC_REMOTE_5903), TigerVNC's Xvnc as display :92 on 5904
# without a password (it sends CopyRect for what its X server copies), and the Apple sign-in
# stand-in of stubs/vnc-apple (5910, user "apple", password "orchard"). Idempotent: what already
# answers is left running.
set -euo pipefail
cd "$(dirname "$0")/../.."
apt-get -o DPkg::Lock::Timeout=600 install -y -qq x11vnc xvfb x11-xserver-utils x11-utils xdotool python3-cryptography \
  tigervnc-standalone-server x11-apps >/dev/null
state=/tmp/vnc-peers
mkdir -p "$state"

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 300); do "$@" && return 0; sleep 0.1; done; echo "vnc peer did not start: $*" >&2; return 1; }

x_up() { xdpyinfo -display :91 >/dev/null 2>&1; }
if ! x_up; then
  setsid nohup Xvfb :91 -screen 0 640x480x24 -ac -nolisten tcp >"$state/xvfb.log" 2>&1 &
  wait_for x_up
fi
[ -f "$state/passwd" ] || x11vnc -storepasswd secret8 "$state/passwd" >/dev/null 2>&1
for port in 5901 5902 5903; do
  answers $port && continue
  case $port in
    5901) options=(-nopw -nocursor) ;;
    5902) options=(-rfbauth "$state/passwd") ;;
    5903) options=(-nopw) ;;
  esac
  X11VNC_REMOTE=X11VNC_REMOTE_$port setsid nohup x11vnc -display :91 -localhost -rfbport $port -forever -shared \
    "${options[@]}" >"$state/x11vnc-$port.log" 2>&1 &
done
if ! answers 5904; then
  setsid nohup Xvnc :92 -geometry 640x480 -depth 24 -ac -nolisten tcp -localhost -rfbport 5904 \
    -SecurityTypes None >"$state/xvnc.log" 2>&1 &
fi
if ! answers 5910; then
  setsid nohup /usr/bin/python3 stubs/vnc-apple/apple_vnc_server.py 5910 apple orchard >"$state/apple.log" 2>&1 &
fi
for port in 5901 5902 5903 5904 5910; do wait_for answers $port; done
