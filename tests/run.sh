#!/usr/bin/env bash
# Builds MysqlChart and runs its tests on a fresh Xvfb display (xvfb-run). Starts MariaDB when it
# is not running and loads the sample database (tests/data/sample.sql) first; needs root or sudo for MariaDB.
set -euo pipefail
cd "$(dirname "$0")/.."
SUDO=
[ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO mariadb-admin ping >/dev/null 2>&1 || $SUDO service mariadb start >/dev/null
$SUDO mariadb < tests/data/sample.sql
log=$(mktemp)
set +e
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/MysqlChart.Tests 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
sed -nE 's/^(Passed|Failed)! +- Failed: +([0-9]+), Passed: +([0-9]+).*/\3 passed, \2 failed/p' "$log"
rm -f "$log"
exit "$rc"
