#!/bin/sh
# Stand-in for the Taldeno API server: makes the self-signed HTTPS certificate for localhost that the
# stand-in serves, and adds it to the system's trust (run as root; needs openssl, update-ca-certificates).
# Idempotent: a second run changes nothing. Writes $TALDENO_CERT (default $HOME/.taldeno-cert/localhost.pfx,
# no password) with its .crt and .key beside it, and /usr/local/share/ca-certificates/taldeno-localhost.crt.
set -eu
PFX="${TALDENO_CERT:-$HOME/.taldeno-cert/localhost.pfx}"
BASE="${PFX%.pfx}"
TRUST=/usr/local/share/ca-certificates/taldeno-localhost.crt

command -v openssl >/dev/null && command -v update-ca-certificates >/dev/null || apt-get install -y openssl ca-certificates >/dev/null

# A certificate that exists and is valid for at least another week is kept.
if ! { [ -s "$PFX" ] && [ -s "$BASE.crt" ] && openssl x509 -in "$BASE.crt" -noout -checkend 604800 >/dev/null 2>&1; }; then
    mkdir -p "$(dirname "$PFX")"
    CONF="$(mktemp)"
    # CA:TRUE and keyCertSign let OpenSSL take this self-signed leaf as its own trust anchor.
    cat > "$CONF" <<'CNF'
[req]
distinguished_name = dn
x509_extensions = ext
prompt = no
[dn]
CN = localhost
[ext]
subjectAltName = DNS:localhost
basicConstraints = critical, CA:TRUE
keyUsage = critical, digitalSignature, keyEncipherment, keyCertSign
extendedKeyUsage = serverAuth
subjectKeyIdentifier = hash
CNF
    openssl req -x509 -config "$CONF" -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout "$BASE.key" -out "$BASE.crt" 2>/dev/null
    rm -f "$CONF"
    openssl pkcs12 -export -in "$BASE.crt" -inkey "$BASE.key" -out "$PFX" -passout pass:
    chmod 600 "$BASE.key" "$PFX"
    echo "make-cert: wrote $PFX"
fi

if ! cmp -s "$BASE.crt" "$TRUST"; then
    cp "$BASE.crt" "$TRUST"
    update-ca-certificates >/dev/null 2>&1
    echo "make-cert: trusted $TRUST"
fi
