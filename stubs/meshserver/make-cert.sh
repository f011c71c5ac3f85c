#!/bin/sh
# Makes the stand-ins' self-signed certificate for localhost and releases.example (once) and trusts
# it for Mono's TLS in the current user's store; Mono checks the name, so clients must use
# "localhost" (the release host stand-in answers as "releases.example"). Each
# certificate gets its own subject, so certificates of other checkouts in that store do not clash.
set -e
cd "$(dirname "$0")"
mkdir -p cert
[ -f cert/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/O=elneNia stand-in $(date +%s%N)/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,DNS:releases.example" -keyout cert/key.pem -out cert/cert.pem 2>/dev/null
cert-sync --user cert/cert.pem
