#!/usr/bin/env bash
# Stands in for: the Cyrafen control plane's public certificate and DNS name. Run as root (idempotent) before the
# control-plane stand-in starts: makes a self-signed certificate for "localhost" in /etc/norbevio-standin, trusts it
# system-wide (the Service's TLS validation stays as written), and maps "localhost" also to this machine's primary
# non-loopback IPv4 in /etc/hosts (the Service refuses loopback addresses for its network policy).
set -euo pipefail

dir=/etc/norbevio-standin
marker='# norbevio-standin'

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null || ! command -v ip >/dev/null; then
    apt-get update -q && apt-get install -y -q openssl ca-certificates iproute2
fi

mkdir -p "$dir"
if [ ! -s "$dir/localhost.key" ] || ! openssl x509 -checkend 86400 -noout -in "$dir/localhost.crt" >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -addext "extendedKeyUsage=serverAuth" \
        -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
    chmod 600 "$dir/localhost.key"
fi

if ! cmp -s "$dir/localhost.crt" /usr/local/share/ca-certificates/norbevio-standin-localhost.crt; then
    cp "$dir/localhost.crt" /usr/local/share/ca-certificates/norbevio-standin-localhost.crt
    update-ca-certificates >/dev/null
fi

dev=$(ip -4 route show default | awk '{ for (i = 1; i < NF; i++) if ($i == "dev") { print $(i + 1); exit } }')
address=$(ip -4 -o addr show ${dev:+dev "$dev"} scope global | awk '{ split($4, a, "/"); print a[1]; exit }')
if [ -z "$address" ]; then
    echo "setup.sh: this machine has no non-loopback IPv4 address for localhost" >&2
    exit 1
fi

# /etc/hosts may be a bind mount: rewrite it in place rather than replacing the file.
hosts=$(grep -v -- "$marker" /etc/hosts || true)
printf '%s\n%s localhost %s\n' "$hosts" "$address" "$marker" > /etc/hosts
echo "setup.sh: localhost certificate in $dir (trusted); localhost also maps to $address"
