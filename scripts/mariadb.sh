#!/usr/bin/env bash
# Installs (if missing), starts (if not answering) and loads the MariaDB that ValleBex uses on
# 127.0.0.1:3306: database, user and password "vallebex", schema from src/ValleBex/Database/mysql.sql.
# No systemd; safe to run again. Arg 1: another database name (default vallebex). Env: VALLEBEX_DB_DIR (data dir), VALLEBEX_DB_PORT (default 3306).
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
SCHEMA="$ROOT/src/ValleBex/Database/mysql.sql"
PORT="${VALLEBEX_DB_PORT:-3306}"
DB="${1:-vallebex}"
if [ "$(id -u)" -eq 0 ]; then
    DATADIR="${VALLEBEX_DB_DIR:-/var/lib/vallebex-mysql}"
    SUDO=""
else
    DATADIR="${VALLEBEX_DB_DIR:-${XDG_DATA_HOME:-$HOME/.local/share}/vallebex-mysql}"
    SUDO="sudo"
fi
SOCKET="$DATADIR/mysqld.sock"
export PATH="$PATH:/usr/sbin:/sbin"

find_server() { command -v mariadbd || command -v mysqld || true; }
find_client() { command -v mariadb || command -v mysql || true; }

if [ -z "$(find_server)" ] || [ -z "$(find_client)" ]; then
    echo "mariadb.sh: installing mariadb-server and mariadb-client"
    # Keep the package from starting its own service (no systemd here; we start ours below).
    if [ ! -e /usr/sbin/policy-rc.d ]; then
        POLICY=/usr/sbin/policy-rc.d
        printf '#!/bin/sh\nexit 101\n' | $SUDO tee "$POLICY" > /dev/null && $SUDO chmod 755 "$POLICY"
        trap '$SUDO rm -f "$POLICY"' EXIT
    fi
    $SUDO apt-get update -q
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server mariadb-client
fi
SERVER="$(find_server)"
CLIENT="$(find_client)"
INSTALL_DB="$(command -v mariadb-install-db || command -v mysql_install_db)"

answers() { # true when something accepts connections on 127.0.0.1:$PORT
    (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null
}

if ! answers; then
    USER_OPT=()
    if [ "$(id -u)" -eq 0 ]; then USER_OPT=(--user=mysql); fi
    mkdir -p "$DATADIR"
    if [ "$(id -u)" -eq 0 ]; then chown mysql:mysql "$DATADIR"; fi
    if [ ! -d "$DATADIR/mysql" ]; then
        echo "mariadb.sh: initialising $DATADIR"
        # lower_case_table_names must be set when the data dir is created, and on every start.
        "$INSTALL_DB" --no-defaults --datadir="$DATADIR" "${USER_OPT[@]}" \
            --lower-case-table-names=1 --auth-root-authentication-method=socket \
            --skip-test-db > "$DATADIR.init.log" 2>&1 || { cat "$DATADIR.init.log"; exit 1; }
    fi
    echo "mariadb.sh: starting $SERVER on 127.0.0.1:$PORT (data $DATADIR)"
    setsid nohup "$SERVER" --no-defaults --datadir="$DATADIR" "${USER_OPT[@]}" \
        --socket="$SOCKET" --pid-file="$DATADIR/mysqld.pid" --log-error="$DATADIR/error.log" \
        --bind-address=127.0.0.1 --port="$PORT" --lower-case-table-names=1 \
        --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
        < /dev/null > /dev/null 2>&1 &
    for _ in $(seq 1 60); do
        if [ -S "$SOCKET" ] && answers; then break; fi
        sleep 1
    done
    answers || { echo "mariadb.sh: server did not start"; tail -n 30 "$DATADIR/error.log" || true; exit 1; }
fi

# Administrative connection: root over our own socket (unix_socket auth), else root over TCP.
if [ -S "$SOCKET" ]; then
    ADMIN=("$CLIENT" --protocol=socket --socket="$SOCKET" -uroot)
elif [ -S /run/mysqld/mysqld.sock ]; then
    ADMIN=("$CLIENT" --protocol=socket --socket=/run/mysqld/mysqld.sock -uroot)
else
    ADMIN=("$CLIENT" --protocol=tcp -h127.0.0.1 -P"$PORT" -uroot)
fi
for _ in $(seq 1 30); do "${ADMIN[@]}" -e "SELECT 1" > /dev/null 2>&1 && break; sleep 1; done

"${ADMIN[@]}" <<SQL
CREATE DATABASE IF NOT EXISTS $DB CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'vallebex'@'127.0.0.1' IDENTIFIED BY 'vallebex';
CREATE USER IF NOT EXISTS 'vallebex'@'localhost' IDENTIFIED BY 'vallebex';
GRANT ALL PRIVILEGES ON $DB.* TO 'vallebex'@'127.0.0.1';
GRANT ALL PRIVILEGES ON $DB.* TO 'vallebex'@'localhost';
FLUSH PRIVILEGES;
SQL

# Loaded as the application user, so the procedures' definer is the user that calls them.
"$CLIENT" --protocol=tcp -h127.0.0.1 -P"$PORT" -uvallebex -pvallebex "$DB" < "$SCHEMA"
echo "mariadb.sh: $DB database ready on 127.0.0.1:$PORT"
