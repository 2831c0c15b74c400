#!/usr/bin/env bash
# Stand-in certificates: makes the self-signed test certificates that the code loads from obtero/
# (each with the password its caller names) and the tag-detail API certificate, in the folder given.
# Usage: stubs/make-certs.sh OUTDIR [API_PFX_PASSWORD]. Nothing made here is anyone's real secret.
set -euo pipefail
out=${1:?output folder}; apipass=${2:-api-test-pass}
mkdir -p "$out/obtero"
make() { # file password common-name
  [ -s "$1" ] && return 0
  local tmp; tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$3" -keyout "$tmp/k.pem" -out "$tmp/c.pem" 2>/dev/null
  openssl pkcs12 -export -inkey "$tmp/k.pem" -in "$tmp/c.pem" -passout "pass:$2" -out "$1"
  rm -rf "$tmp"
}
make "$out/obtero/qos.tollgate.example.pfx" '<PFX_PASSWORD>' airtel.test
make "$out/obtero/client.example.pfx" 'PFX_PASSWORD_PLACEHOLDER' icici.test
make "$out/obtero/qos.merchant.example.pfx" '<certificate-password>' yes.test
make "$out/obtero/qos.example.pfx" '<CERT_PASSWORD>' jio-idfc.test
make "$out/obtero/api.example.pfx" "$apipass" tagdetail.test
