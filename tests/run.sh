#!/usr/bin/env bash
# Runs the test suite: makes the hosts the tests need ready, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."

updated=
install() {
    [ -n "$updated" ] || { apt-get update -qq; updated=1; }
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$@" >/dev/null
}

# socat makes the pseudo-terminal pair that stands in for a serial device.
command -v socat >/dev/null || install socat

dotnet test Common.sln
