#!/usr/bin/env bash
# Stands in for the smart card's contents: makes a SoftHSM2 token at run time (no files committed).
# Usage: stubs/token.sh DIR   (DIR is created; an old token there is replaced)
# Settings (environment, optional): TOKEN_LABEL (default "Test Card"), TOKEN_PIN (user PIN, "123456"),
#   TOKEN_PUK (SO PIN = PUK, "12345678"), CERT_CN ("Test Signer"), CERT_SERIALNUMBER ("1234567890"),
#   KEY_LABEL (CKA_LABEL of the keys and the certificate, "Signer"; "dp" marks a Caper-formatted card),
#   CRYPTOAPI_CSP (a provider of stubs/cryptoapi/cryptoapi.conf, e.g. "Microsoft Base Smart Card Crypto Provider":
#   the card's CryptoAPI view is written too, a key container KEY_LABEL of that provider for the current user under
#   CRYPTOAPI_KEYS (default ~/.cryptoapi) holding the token's key pair as AT_KEYEXCHANGE, its certificate and PIN).
# Writes in DIR:
#   softhsm2.conf   SoftHSM2 config (directories.tokendir = DIR/tokens); export SOFTHSM2_CONF=DIR/softhsm2.conf
#   ca.key ca.crt   the local test CA (PEM) that issued the certificate
#   cert.pem cert.der  the user certificate (keyUsage digitalSignature,nonRepudiation; subject CN + serialNumber)
#   token.env       KEY=value lines: SOFTHSM2_CONF TOKEN_LABEL TOKEN_PIN TOKEN_PUK TOKEN_SERIAL (SoftHSM2's
#                   serial number) KEY_ID (01) KEY_LABEL
# On the token: RSA-2048 key pair (made here and imported) and the certificate, all with CKA_ID 01 and CKA_LABEL KEY_LABEL.
set -e
dir=${1:?usage: token.sh DIR}
mkdir -p "$dir" && dir=$(cd "$dir" && pwd)
label=${TOKEN_LABEL:-Test Card} pin=${TOKEN_PIN:-123456} puk=${TOKEN_PUK:-12345678} key=${KEY_LABEL:-Signer}
module=/usr/lib/softhsm/libsofthsm2.so
rm -rf "$dir/tokens" && mkdir -p "$dir/tokens"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
printf 'directories.tokendir = %s\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir/tokens" > "$SOFTHSM2_CONF"
softhsm2-util --init-token --free --label "$label" --so-pin "$puk" --pin "$pin" >/dev/null
p11() { pkcs11-tool --module "$module" --token-label "$label" "$@"; }
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$dir/key.pem" 2>/dev/null
softhsm2-util --import "$dir/key.pem" --token "$label" --label "$key" --id 01 --pin "$pin" >/dev/null
openssl pkey -in "$dir/key.pem" -pubout -out "$dir/pub.pem"
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=Test Card CA" \
  -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation\nsubjectKeyIdentifier=hash\nauthorityKeyIdentifier=keyid\n' > ext.cnf
openssl x509 -new -force_pubkey pub.pem -subj "/CN=${CERT_CN:-Test Signer}/serialNumber=${CERT_SERIALNUMBER:-1234567890}" \
  -CA ca.crt -CAkey ca.key -days 730 -extfile ext.cnf -out cert.pem 2>/dev/null
openssl x509 -in cert.pem -outform DER -out cert.der
p11 --login --pin "$pin" --write-object cert.der --type cert --id 01 --label "$key" >/dev/null
serial=$(softhsm2-util --show-slots | awk -v l="$label" '/Serial number:/ {s = $3}
  /Label:/ {sub(/^ *Label: */, ""); sub(/ *$/, ""); if ($0 == l) {print s; exit}}')
if [ -n "$CRYPTOAPI_CSP" ]; then
  c="${CRYPTOAPI_KEYS:-$HOME/.cryptoapi}/user/$CRYPTOAPI_CSP/$key"
  rm -rf "$c" && mkdir -p -m 700 "$c"
  cp key.pem "$c/1.key" && cp cert.der "$c/1.cer" && printf %s "$pin" > "$c/pin"
fi
rm -f key.pem pub.pem ext.cnf
printf 'SOFTHSM2_CONF=%s\nTOKEN_LABEL=%s\nTOKEN_PIN=%s\nTOKEN_PUK=%s\nTOKEN_SERIAL=%s\nKEY_ID=01\nKEY_LABEL=%s\n' \
  "$SOFTHSM2_CONF" "$label" "$pin" "$puk" "$serial" "$key" > token.env
