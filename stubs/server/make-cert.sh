#!/usr/bin/env bash
# Makes a self-signed certificate for localhost in stubs/server/cert/ (once) and has Mono trust it,
# so that the library's https calls reach the replacement server. cert-sync makes the store hold
# just the certificates it is given, and files them by subject: each certificate gets a subject of
# its own, so that it never takes the place of the one it replaces.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/cert"
mkdir -p "$dir"
if [ ! -f "$dir/localhost.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/key.pem" -out "$dir/cert.pem" -days 365 \
        -subj "/CN=localhost/O=talnenia stub $(date +%s%N)" -addext "subjectAltName=DNS:localhost" 2>/dev/null
    openssl pkcs12 -export -out "$dir/localhost.pfx" -inkey "$dir/key.pem" -in "$dir/cert.pem" -passout pass: \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
cert-sync --user "$dir/cert.pem" >/dev/null
