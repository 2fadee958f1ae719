#!/usr/bin/env bash
# Runs the test suite: makes the hosts the tests need ready on this machine, then runs dotnet test.
# PostgreSQL 15 and Redis serve the frame's start-up tests on 127.0.0.1; socat makes the
# pseudo-terminal pair that stands in for a serial device. Each is installed only when missing.
set -euo pipefail
cd "$(dirname "$0")/.."

updated=
install() {
    [ -n "$updated" ] || { apt-get update -qq; updated=1; }
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$@" >/dev/null
}

command -v socat >/dev/null || install socat

[ -d /etc/postgresql/15/main ] || install postgresql-15
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
runuser -u postgres -- psql -q -v pw="${COMMON_TEST_PG_PASSWORD:-postgres}" <<< "ALTER USER postgres PASSWORD :'pw';"

command -v redis-server >/dev/null || install redis-server
redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --bind 127.0.0.1 --save '' >/dev/null

dotnet test Common.sln
