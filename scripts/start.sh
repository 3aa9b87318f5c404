#!/usr/bin/env bash
# Starts the product on this machine: the directory (scripts/directory.sh, when it isn't
# running), the configuration (registry keys, folders), and each app under Apache with mod_mono
# on its own 127.0.0.1 port. `scripts/start.sh stop` stops what it started (by pid).
# Run as root after `dotnet build Zennotec.sln`.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(dirname "$HERE")"
# Folders the apps' settings name (photos, logs, mail pickup, exports) are under DATA; RUN holds
# what one start leaves (pids, sockets, Apache's configuration and logs).
DATA=/var/lib/zennotec
RUN="${ZENNOTEC_RUN:-$DATA}"
APPS="${ZENNOTEC_APPS:-002_ZennotecDirectoryManager:8002 003_ZennotecDirectoryPassword:8003 004_ZennotecDirectorySearch:8004 005_ZennotecDirectoryUpdate:8005}"

# What the application pool's identity and domain logon give on Windows.
export USERDNSDOMAIN=example.test DIRECTORY_USER='EXAMPLE\svc-directory' DIRECTORY_PASSWORD='Svc-Passw0rd!'
export MONO_IOMAP=all PATH="$PATH:$HOME/.dotnet/tools"

stop() {
    for pidfile in "$RUN"/*.pid; do
        [ -f "$pidfile" ] || continue
        kill "$(cat "$pidfile")" 2>/dev/null || true
        rm -f "$pidfile"
    done
    echo "product: stopped"
}

start() {
    bash "$HERE/directory.sh" start
    bash "$HERE/m365.sh" start
    mkdir -p "$DATA"/{photos,logs,mail,exports} "$RUN/logs"
    chown -R www-data "$DATA"
    csharp -r:"$ROOT/001_ZennotecCommon/bin/Debug/net48/Zennotec.Common.dll" "$HERE/configure.csx"

    local conf="$RUN/apache.conf"
    cat > "$conf" <<CONF
ServerRoot /etc/apache2
ServerName 127.0.0.1
PidFile $RUN/apache.pid
ErrorLog $RUN/logs/apache-error.log
User www-data
Group www-data
LoadModule mpm_prefork_module /usr/lib/apache2/modules/mod_mpm_prefork.so
LoadModule authz_core_module /usr/lib/apache2/modules/mod_authz_core.so
LoadModule mime_module /usr/lib/apache2/modules/mod_mime.so
LoadModule dir_module /usr/lib/apache2/modules/mod_dir.so
LoadModule mono_module /usr/lib/apache2/modules/mod_mono.so
TypesConfig /etc/mime.types
CONF
    for entry in $APPS; do
        local app="${entry%%:*}" port="${entry##*:}"
        local socket="$RUN/mono-$port.sock"
        rm -f "$socket"
        (cd "$ROOT/$app/src" && exec mod-mono-server4 --filename "$socket" --applications "/:$ROOT/$app/src" --nonstop \
            > "$RUN/logs/mono-$port.log" 2>&1) &
        echo $! > "$RUN/mono-$port.pid"
        cat >> "$conf" <<CONF
Listen 127.0.0.1:$port
<VirtualHost 127.0.0.1:$port>
    DocumentRoot $ROOT/$app/src
    MonoUnixSocket app$port $socket
    MonoRunXSP app$port False
    <Location />
        MonoSetServerAlias app$port
        SetHandler mono
        Require all granted
    </Location>
</VirtualHost>
CONF
    done
    for entry in $APPS; do
        local socket="$RUN/mono-${entry##*:}.sock"
        for _ in $(seq 1 60); do [ -S "$socket" ] && break; sleep 0.5; done
        chmod 666 "$socket"
    done
    apache2 -f "$conf" -k start
    for entry in $APPS; do
        local port="${entry##*:}"
        for _ in $(seq 1 120); do
            curl -s -o /dev/null "http://127.0.0.1:$port/" && break
            sleep 1
        done
        echo "${entry%%:*}: http://127.0.0.1:$port/"
    done
}

case "${1:-start}" in
    start) start ;;
    stop) stop; bash "$HERE/m365.sh" stop; bash "$HERE/directory.sh" stop ;;
    *) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac
