#!/bin/bash
# The project's test directory: a Samba Active Directory domain controller on loopback.
#
#   scripts/directory.sh start   provision (first time), start Samba, seed (first time)
#   scripts/directory.sh stop    stop the Samba this script started
#
# Data folder: ${DIRECTORY_DIR:-/var/lib/zennotec-dc} (smb.conf in <dir>/etc/smb.conf,
# pid in <dir>/samba.pid, output in <dir>/samba.log, seed marker <dir>/seeded, Exchange
# schema marker <dir>/exchange-schema). The system smb.conf is not touched. Runs as root.
# Adds "127.0.0.1 dc1.example.test example.test dc1" to /etc/hosts if missing.
#
# Domain EXAMPLE.TEST, NetBIOS EXAMPLE, DC dc1.example.test, base DC=example,DC=test.
# LDAP 389 (simple binds allowed over plain LDAP), LDAPS 636, Global Catalog 3268/3269.
#
# Accounts (bind as EXAMPLE\<sam> or <sam>@example.test):
#   Administrator   Adm1n-Passw0rd!   built-in domain administrator
#   svc-directory   Svc-Passw0rd!     service account of the apps, CN=svc-directory,CN=Users
#                                     (member of Domain Admins: may write users/groups, reset passwords)
#   jdoe asmith bjones cwhite dgreen ebrown fblack admin1 locked1 disabled1   Passw0rd!
#     OU=People: jdoe (Sales manager of asmith, bjones, cwhite; has thumbnailPhoto), asmith,
#                bjones, cwhite, locked1 (for lockout tests), disabled1 (disabled, UAC 514),
#                contact CN=Carl Contact
#     OU=Staff:  ebrown (IT manager of dgreen, admin1), dgreen, fblack (Finance), admin1
#   OU=Groups: Directory Admins (admin1), Sales Team (jdoe asmith bjones; managedBy jdoe),
#              IT Team (ebrown) - global security; All Staff News - universal distribution.
#   OU=Disabled Users: empty, target for soft deletion.
# Password policy: complexity on, min length 7, max age 42 days, min age 0, history 24,
# lockout after 3 bad passwords for 5 minutes (counter reset after 5 minutes).
# The seed itself is scripts/seed.ldif.
# Schema: Samba's plus the Exchange attributes the apps use (scripts/exchange-schema.ldif):
#   mailNickname, msExchHideFromAddressLists (user, contact, group), msExchMasterAccountSid
#   (user), msExchCoManagedByLink (group, linked DN). Seeded users have mailNickname=<sam>.
#   A folder provisioned before this gets the schema (and the users their mailNickname) on
#   its next start.
set -e

DIR="${DIRECTORY_DIR:-/var/lib/zennotec-dc}"
HERE="$(cd "$(dirname "$0")" && pwd)"
ADMIN_PASS='Adm1n-Passw0rd!'
CONF="$DIR/etc/smb.conf"
PIDFILE="$DIR/samba.pid"

running() {
    [ -f "$PIDFILE" ] && [ "$(cat "/proc/$(cat "$PIDFILE")/comm" 2>/dev/null)" = samba ]
}

answers() {
    ldapsearch -x -H ldap://127.0.0.1 -D Administrator@example.test -w "$ADMIN_PASS" \
        -b '' -s base dnsHostName >/dev/null 2>&1
}

start() {
    if running; then
        echo "directory: already running (pid $(cat "$PIDFILE"))"
        return 0
    fi
    rm -f "$PIDFILE"

    if [ ! -f "$DIR/private/sam.ldb" ]; then
        echo "directory: provisioning EXAMPLE.TEST in $DIR"
        mkdir -p "$DIR/etc"
        rm -f "$CONF"
        : > "$DIR/empty.conf"   # so that nothing of /etc/samba/smb.conf is carried over
        samba-tool domain provision -s "$DIR/empty.conf" \
            --realm=EXAMPLE.TEST --domain=EXAMPLE --host-name=dc1 --server-role=dc \
            --dns-backend=NONE --adminpass="$ADMIN_PASS" --targetdir="$DIR" \
            --option="interfaces = lo" --option="bind interfaces only = yes" \
            --option="server services = ldap, cldap, kdc, rpc" \
            --option="log file = $DIR/log.%m" > "$DIR/provision.log" 2>&1 \
            || { tail -20 "$DIR/provision.log"; exit 1; }
        # provision drops this option, so put it in by hand: simple binds and password
        # writes over plain LDAP, as the apps make them
        sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$CONF"
    fi
    # schema changes over LDAP (Administrator) for the Exchange attributes
    grep -q 'dsdb:schema update allowed' "$CONF" \
        || sed -i 's/^\[global\]$/[global]\n\tdsdb:schema update allowed = true/' "$CONF"

    if ! grep -qE '^127\.0\.0\.1([[:space:]]+[^[:space:]]+)*[[:space:]]+dc1\.example\.test([[:space:]]|$)' /etc/hosts; then
        echo "127.0.0.1 dc1.example.test example.test dc1" >> /etc/hosts
    fi

    nohup samba -s "$CONF" -i -M single < /dev/null >> "$DIR/samba.log" 2>&1 &
    echo $! > "$PIDFILE"
    for _ in $(seq 1 120); do
        answers && break
        running || { echo "directory: samba exited"; tail -20 "$DIR/samba.log"; exit 1; }
        sleep 0.5
    done
    answers || { echo "directory: no LDAP answer"; tail -20 "$DIR/samba.log"; exit 1; }
    echo "directory: running (pid $(cat "$PIDFILE")), LDAP on ldap://dc1.example.test"

    if [ ! -f "$DIR/exchange-schema" ]; then
        echo "directory: adding the Exchange schema attributes"
        ldapmodify -x -H ldap://127.0.0.1 -D Administrator@example.test -w "$ADMIN_PASS" \
            -f "$HERE/exchange-schema.ldif" >> "$DIR/schema.log" 2>&1 \
            || { tail -5 "$DIR/schema.log"; exit 1; }
        if [ -f "$DIR/seeded" ]; then
            # seeded before the schema: give the seeded users their mailNickname now
            awk 'BEGIN { RS = ""; FS = "\n" } /\nmailNickname: / {
                    for (i = 1; i <= NF; i++) {
                        if ($i ~ /^dn: /) dn = $i
                        if ($i ~ /^mailNickname: /) nick = $i
                    }
                    printf "%s\nchangetype: modify\nreplace: mailNickname\n%s\n-\n\n", dn, nick }' \
                "$HERE/seed.ldif" \
            | ldapmodify -c -x -H ldap://127.0.0.1 -D Administrator@example.test \
                -w "$ADMIN_PASS" >> "$DIR/schema.log" 2>&1 \
                || echo "directory: some seeded users are gone (see $DIR/schema.log)"
        fi
        touch "$DIR/exchange-schema"
    fi

    if [ ! -f "$DIR/seeded" ]; then
        echo "directory: seeding"
        samba-tool domain passwordsettings set -s "$CONF" \
            --complexity=on --min-pwd-length=7 --min-pwd-age=0 --max-pwd-age=42 \
            --account-lockout-threshold=3 --account-lockout-duration=5 \
            --reset-account-lockout-after=5 > "$DIR/seed.log" 2>&1
        ldapmodify -x -H ldap://127.0.0.1 -D Administrator@example.test -w "$ADMIN_PASS" \
            -f "$HERE/seed.ldif" >> "$DIR/seed.log" 2>&1 \
            || { tail -5 "$DIR/seed.log"; exit 1; }
        touch "$DIR/seeded"
    fi
}

stop() {
    if running; then
        pid="$(cat "$PIDFILE")"
        kill "$pid"
        for _ in $(seq 1 40); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 0.5
        done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
        echo "directory: stopped"
    else
        echo "directory: not running"
    fi
    rm -f "$PIDFILE"
}

case "$1" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
