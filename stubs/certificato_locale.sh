#!/bin/sh
# Makes a local certificate for the web-service stand-ins (stubs/servizi_web.py) and installs it where
# Mono trusts it: the system store and Mono's machine store (run as root). Names: the arguments
# (default localhost), always with 127.0.0.1.
#   sh stubs/certificato_locale.sh [name ...]
set -eu
cartella=$(cd "$(dirname "$0")" && pwd)
[ $# -gt 0 ] || set -- localhost
nomi="IP:127.0.0.1"
for nome in "$@"; do nomi="$nomi,DNS:$nome"; done
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$1" -addext "subjectAltName=$nomi" \
  -keyout "$cartella/locale.key" -out "$cartella/locale.crt"
cp "$cartella/locale.crt" /usr/local/share/ca-certificates/brirotia-locale.crt
update-ca-certificates
cert-sync /etc/ssl/certs/ca-certificates.crt
