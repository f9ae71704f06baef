#!/usr/bin/env bash
# ./test.sh [dotnet test options]: builds, then runs the tests in a new network namespace that has
# only loopback (multicast on), so discovery and every socket stay on this machine.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PeldevioDriver.sln -nologo -v q
exec unshare -n bash -c '
  set -e
  ip link set lo up
  ip link set lo multicast on
  ip route add 224.0.0.0/4 dev lo
  dotnet test PeldevioDriver.sln --no-build "$@"
' test.sh "$@"
