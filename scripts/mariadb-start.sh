#!/usr/bin/env bash
# Start the MariaDB server that holds the program's database (the cache of devices and the general
# settings) for a run or the tests on this machine: EF6 + Connector/NET 6.9.5 over TCP on 127.0.0.1.
# Usage: mariadb-start.sh [BASE_DIR]   (default /tmp/mariadb). Runs as root, no prompts.
set -euo pipefail
BASE=${1:-/tmp/mariadb}
PORT=${MARIADB_PORT:-3306}
SOCK=$BASE/mysqld.sock
if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server mariadb-client >/dev/null
  # Debian's postinst does not start the service here (policy-rc.d / no systemd); nothing to stop.
fi
mkdir -p "$BASE"
if [ -f "$BASE/mariadbd.pid" ] && kill -0 "$(cat "$BASE/mariadbd.pid")" 2>/dev/null; then
  echo "MariaDB already running from $BASE (pid $(cat "$BASE/mariadbd.pid"))"; exit 1
fi
if [ ! -d "$BASE/data/mysql" ]; then
  mariadb-install-db --no-defaults --user=root --datadir="$BASE/data" \
      --auth-root-authentication-method=socket --skip-test-db >"$BASE/install.log" 2>&1
fi
# NO_NULL_COLLATION_IDS: Connector/NET 6.9.5 crashes on SHOW COLLATION rows with NULL id (MariaDB >= 10.10).
/usr/sbin/mariadbd --no-defaults --user=root --datadir="$BASE/data" \
   --socket="$SOCK" --pid-file="$BASE/mysqld.pid" \
   --bind-address=127.0.0.1 --port="$PORT" --skip-name-resolve \
   --old-mode=UTF8_IS_UTF8MB3,NO_NULL_COLLATION_IDS \
   --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
   --log-error="$BASE/error.log" >"$BASE/stdout.log" 2>&1 &
echo $! >"$BASE/mariadbd.pid"
PID=$(cat "$BASE/mariadbd.pid")
# ready = our own process wrote its pid file and answers on the socket (max 30 s)
for i in $(seq 1 300); do
  kill -0 "$PID" 2>/dev/null || { echo "mariadbd exited:"; tail -20 "$BASE/error.log"; exit 1; }
  [ "$(cat "$BASE/mysqld.pid" 2>/dev/null)" = "$PID" ] && \
    mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1 && break
  sleep 0.1
done
mariadb-admin --socket="$SOCK" -uroot ping >/dev/null
# root@localhost authenticates by unix socket only; the app uses a password user (Connector/NET 6.9.5
# cannot do unix_socket auth). It needs global rights because EF creates / drops the database itself.
mariadb --socket="$SOCK" -uroot <<SQL
CREATE USER IF NOT EXISTS 'ef'@'127.0.0.1' IDENTIFIED BY 'efpass';
CREATE USER IF NOT EXISTS 'ef'@'localhost' IDENTIFIED BY 'efpass';
GRANT ALL PRIVILEGES ON *.* TO 'ef'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO 'ef'@'localhost';
SQL
echo "MariaDB up: pid $(cat "$BASE/mariadbd.pid"), 127.0.0.1:$PORT, socket $SOCK"
