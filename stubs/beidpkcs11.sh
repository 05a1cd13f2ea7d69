#!/usr/bin/env bash
# Stand-in for the eID middleware's PKCS#11 library (beidpkcs11, not served here): links Debian's
# SoftHSM2 module at /usr/lib/libbeidpkcs11.so and removes the token this script made before. Given
# FOLDER, it makes a new token holding each file of FOLDER as a public CKO_DATA object labelled with
# the file's name (surname, card_number, DATA_FILE, ...). Without FOLDER no token is left, so
# Retriever falls back to PC/SC.   Usage: bash stubs/beidpkcs11.sh [FOLDER]
set -euo pipefail
module=/usr/lib/libbeidpkcs11.so
label=bridgr-eid
ln -sf /usr/lib/softhsm/libsofthsm2.so "$module"
# Pkcs11Interop takes dlopen from "libdl", which glibc 2.34 and later ship only as libdl.so.2.
ln -sf "/lib/$(uname -m)-linux-gnu/libdl.so.2" /usr/lib/libdl.so
softhsm2-util --delete-token --token "$label" >/dev/null 2>&1 || true
[ $# -ge 1 ] || exit 0
softhsm2-util --init-token --free --label "$label" --so-pin 12345678 --pin 1234 >/dev/null
for file in "$1"/*; do
    pkcs11-tool --module "$module" --token-label "$label" --write-object "$file" --type data \
        --label "$(basename "$file")" >/dev/null
done
