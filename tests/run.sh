#!/usr/bin/env bash
# Builds MysqlChart and runs its tests. Starts MariaDB and Xvfb when they are not running and
# loads the sample database (tests/data/sample.sql) first; needs root or sudo for MariaDB.
set -euo pipefail
cd "$(dirname "$0")/.."
SUDO=
[ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO mariadb-admin ping >/dev/null 2>&1 || $SUDO service mariadb start >/dev/null
$SUDO mariadb < tests/data/sample.sql
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    if [ ! -e /tmp/.X11-unix/X99 ]; then
        Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 &
        for _ in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.2; done
    fi
fi
log=$(mktemp)
set +e
dotnet test tests/MysqlChart.Tests 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
sed -nE 's/^(Passed|Failed)! +- Failed: +([0-9]+), Passed: +([0-9]+).*/\3 passed, \2 failed/p' "$log"
rm -f "$log"
exit "$rc"
