#!/usr/bin/env bash
# Installs from Debian's packages what the tests use and starts it: pcscd with vsmartcard-vpcd (two
# virtual readers, where stubs/EidCard plays the card), and softhsm2 with opensc for
# stubs/beidpkcs11.sh. Run as root; safe to run again.
set -euo pipefail
packages="pcscd vsmartcard-vpcd libpcsclite1 softhsm2 opensc"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
pgrep -x pcscd >/dev/null || /usr/sbin/pcscd
