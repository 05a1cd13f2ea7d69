#!/usr/bin/env bash
# Installs from Debian's packages what the tests use and starts it: pcscd with vsmartcard-vpcd (two
# virtual readers, where stubs/EidCard plays the card), and softhsm2 with opensc for
# stubs/beidpkcs11.sh, and Xvfb on display :99 for the tray app. Run as root; safe to run again.
set -euo pipefail
packages="pcscd vsmartcard-vpcd libpcsclite1 softhsm2 opensc xvfb"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
# A killed pcscd or Xvfb leaves its socket behind (and a zombie for a while): look for a live
# process, not for the socket.
if ! pgrep -r R,S,D -x pcscd >/dev/null; then
    rm -f /run/pcscd/pcscd.comm /run/pcscd/pcscd.pid
    /usr/sbin/pcscd </dev/null >/dev/null 2>&1
fi
for _ in $(seq 50); do [ -S /run/pcscd/pcscd.comm ] && break; sleep 0.1; done
if ! pgrep -r R,S,D -f "^Xvfb :99 " >/dev/null; then
    rm -f /tmp/.X11-unix/X99 /tmp/.X99-lock
    Xvfb :99 -screen 0 1024x768x24 </dev/null >/dev/null 2>&1 &
    for _ in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.1; done
fi
