#!/usr/bin/env bash
# Runs the test suite: makes the hosts the tests need ready, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test Common.sln
