#!/usr/bin/env bash
# The stand-in for Microsoft's sign-in service (login.microsoftonline.com) and Microsoft Graph
# (graph.microsoft.com), which can't be reached here: stubs/M365/m365.py, one HTTPS server on
# 127.0.0.1:443 for both names. Its app registration (tenant, client id, secret) and users are
# stubs/M365/settings.json; the photos it receives are <photoFolder>/<userPrincipalName>.jpg.
#
#   scripts/m365.sh start   make a CA and the server certificate (first time), have the system and
#                           Mono trust the CA, point both names at 127.0.0.1 in /etc/hosts, start
#   scripts/m365.sh stop    stop the stand-in this script started
#
# Data folder: ${M365_DIR:-/var/lib/zennotec-m365} (ca.crt/key, server.crt/key, m365.pid,
# m365.log). Runs as root (port 443, /etc/hosts, the certificate stores). Needs python3, openssl,
# ca-certificates and Mono's cert-sync (mono-complete).
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
STUB="$(dirname "$HERE")/stubs/M365"
DIR="${M365_DIR:-/var/lib/zennotec-m365}"
PIDFILE="$DIR/m365.pid"
NAMES="login.microsoftonline.com graph.microsoft.com"
TRUSTED=/usr/local/share/ca-certificates/zennotec-m365-stand-in.crt

running() {
    [ -f "$PIDFILE" ] && grep -q m365.py "/proc/$(cat "$PIDFILE")/cmdline" 2>/dev/null
}

certificates() {
    mkdir -p "$DIR"
    if [ ! -f "$DIR/ca.crt" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$DIR/ca.key" -out "$DIR/ca.crt" \
            -subj "/CN=Zennotec M365 stand-in CA" \
            -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
        rm -f "$DIR/server.crt"
    fi
    if [ ! -f "$DIR/server.crt" ]; then
        openssl req -new -newkey rsa:2048 -nodes -keyout "$DIR/server.key" -out "$DIR/server.csr" \
            -subj "/CN=login.microsoftonline.com" 2>/dev/null
        printf 'subjectAltName=DNS:login.microsoftonline.com,DNS:graph.microsoft.com\nextendedKeyUsage=serverAuth\nkeyUsage=critical,digitalSignature,keyEncipherment\nbasicConstraints=CA:FALSE\n' > "$DIR/server.ext"
        openssl x509 -req -in "$DIR/server.csr" -CA "$DIR/ca.crt" -CAkey "$DIR/ca.key" -CAcreateserial \
            -days 825 -sha256 -extfile "$DIR/server.ext" -out "$DIR/server.crt" 2>/dev/null
        chmod 600 "$DIR"/*.key
    fi
    # the system's store (curl, openssl) and Mono's (cert-sync copies the system bundle into it)
    if ! cmp -s "$DIR/ca.crt" "$TRUSTED"; then
        cp "$DIR/ca.crt" "$TRUSTED"
        update-ca-certificates >/dev/null
        cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
    fi
}

start() {
    if running; then
        echo "m365 stand-in: already running (pid $(cat "$PIDFILE"))"
        return 0
    fi
    certificates
    for name in $NAMES; do
        grep -Eq "^127\.0\.0\.1\s.*\b$name\b" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
    done
    mkdir -p "$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["photoFolder"])' "$STUB/settings.json")"
    nohup python3 "$STUB/m365.py" "$STUB/settings.json" "$DIR/server.crt" "$DIR/server.key" \
        >> "$DIR/m365.log" 2>&1 < /dev/null &
    echo $! > "$PIDFILE"
    for _ in $(seq 1 50); do
        if curl -s -o /dev/null https://login.microsoftonline.com/common/discovery/instance; then
            echo "m365 stand-in: https://login.microsoftonline.com, https://graph.microsoft.com (pid $(cat "$PIDFILE"))"
            return 0
        fi
        running || break
        sleep 0.2
    done
    echo "m365 stand-in: did not start, see $DIR/m365.log" >&2
    tail -5 "$DIR/m365.log" >&2
    return 1
}

stop() {
    if running; then
        kill "$(cat "$PIDFILE")"
        echo "m365 stand-in: stopped"
    fi
    rm -f "$PIDFILE"
}

case "${1:-start}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac
