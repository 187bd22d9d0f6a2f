#!/usr/bin/env bash
# Stand-in for the ERP's SQL Anywhere database server: starts Debian's MariaDB (package mariadb-server)
# on 127.0.0.1 and loads the SQL files of this folder (QSysteem, Demoart, users) in name order.
#
#   GARRERA_DB_DIR   datadir, socket, pid and log    (default /tmp/garrera-mariadb)
#   GARRERA_DB_PORT  TCP port on 127.0.0.1            (default 3306)
#   GARRERA_DB_RELOAD=1  when a server already listens on the port: drop and reload both databases
#                        and the users from the SQL files (otherwise such a server is left as it is).
#
# A server that is not running gets a fresh datadir (the old one is removed, but only if this script
# made it). Also writes the sample files the rows point at, under /tmp/garrera-files.
# Stop with stubs/db/stop-db.sh. Needs to run as root (mariadbd --user=root, root login over the socket).
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
DATADIR="${GARRERA_DB_DIR:-/tmp/garrera-mariadb}"
PORT="${GARRERA_DB_PORT:-3306}"
SOCKET="$DATADIR/mariadb.sock"
MARKER="$DATADIR/garrera-stand-in"
FILES=/tmp/garrera-files

PATH="$PATH:/usr/sbin:/sbin"
MARIADBD="$(command -v mariadbd || command -v mysqld || true)"
if [ -z "$MARIADBD" ] || ! command -v mariadb-install-db >/dev/null || ! command -v mariadb >/dev/null; then
    echo "start-db.sh: MariaDB is not installed (no mariadbd/mysqld, mariadb-install-db or mariadb)." >&2
    echo "             Install it with: apt-get update && apt-get install -y mariadb-server" >&2
    exit 1
fi

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }
ping_socket() { mariadb-admin --no-defaults -uroot --socket="$SOCKET" --connect-timeout=2 ping >/dev/null 2>&1; }
load_sql() {
    for f in "$HERE"/*.sql; do
        echo "start-db.sh: loading $(basename "$f")"
        mariadb --no-defaults -uroot --socket="$SOCKET" --default-character-set=utf8mb4 < "$f"
    done
}

# The files the rows point at: tabDigitaalArchief (DarGid 1) and the article pictures.
mkdir -p "$FILES/archief" "$FILES/plaatjes"
printf 'Factuur 1001 (sample file of the stand-in ERP database, digitaal archief DarGid 1)\n' > "$FILES/archief/factuur-1001.txt"
echo 'iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAFklEQVR42mM4oaFBEmIY1TCqYfhqAAB8MxgQ+iSj5QAAAABJRU5ErkJggg==' | base64 -d > "$FILES/plaatjes/art1001-klein.png"
echo 'iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAIAAAAlC+aJAAAAT0lEQVR42u3PQQkAAAgEsItjJhMbywi+hcEKLNXzWgQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQELgtZCaEttSk+KwAAAABJRU5ErkJggg==' | base64 -d > "$FILES/plaatjes/art1001-groot.png"
cp "$FILES/plaatjes/art1001-klein.png" "$FILES/plaatjes/art1002-klein.png"

if port_open; then
    if [ "${GARRERA_DB_RELOAD:-0}" = 1 ]; then
        load_sql
        echo "start-db.sh: reloaded the server on 127.0.0.1:$PORT"
    else
        echo "start-db.sh: a server already listens on 127.0.0.1:$PORT; nothing reloaded (GARRERA_DB_RELOAD=1 reloads)"
    fi
    exit 0
fi

# Fresh datadir. Remove an old one only if this script created it.
if [ -e "$DATADIR" ]; then
    if [ -e "$MARKER" ]; then rm -rf "$DATADIR"
    elif [ -n "$(ls -A "$DATADIR")" ]; then
        echo "start-db.sh: $DATADIR exists, is not empty and was not made by this script; not touching it" >&2
        exit 1
    fi
fi
mkdir -p "$DATADIR"
touch "$MARKER"
mariadb-install-db --no-defaults --datadir="$DATADIR" --user=root --lower-case-table-names=1 \
    --skip-test-db > "$DATADIR/install.log" 2>&1 \
    || { echo "start-db.sh: mariadb-install-db failed, see $DATADIR/install.log" >&2; exit 1; }

setsid "$MARIADBD" --no-defaults --datadir="$DATADIR" --user=root --bind-address=127.0.0.1 --port="$PORT" \
    --socket="$SOCKET" --pid-file="$DATADIR/mariadb.pid" --log-error="$DATADIR/mariadb.err" \
    --lower-case-table-names=1 --skip-name-resolve --character-set-server=utf8mb4 \
    --collation-server=utf8mb4_general_ci < /dev/null > /dev/null 2>&1 &
PID=$!

for _ in $(seq 1 60); do
    ping_socket && port_open && break
    if ! kill -0 "$PID" 2>/dev/null; then
        echo "start-db.sh: mariadbd stopped while starting; last lines of $DATADIR/mariadb.err:" >&2
        tail -n 20 "$DATADIR/mariadb.err" >&2
        exit 1
    fi
    sleep 0.5
done
ping_socket && port_open || { echo "start-db.sh: MariaDB does not answer on 127.0.0.1:$PORT after 30 s" >&2; exit 1; }

load_sql
echo "start-db.sh: MariaDB (pid $PID) ready on 127.0.0.1:$PORT, datadir $DATADIR"
