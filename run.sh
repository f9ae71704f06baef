#!/usr/bin/env bash
# ./run.sh [--discover] [--log]: builds, then runs the gateway stand-in and the SIMPL+ host in one
# network namespace that has only loopback. Typed commands go to the host's standard input.
set -euo pipefail
cd "$(dirname "$0")"
host_args=(--ip 127.0.0.1 --port 8090)
for arg in "$@"; do
  case "$arg" in
    --discover) host_args=(--discover) ;;
    --log) log=--log ;;
    *) echo "usage: ./run.sh [--discover] [--log]" >&2; exit 2 ;;
  esac
done
host_args+=(${log:-})
dotnet build PeldevioDriver.sln -nologo -v q >&2
export GATEWAY_DATA="${GATEWAY_DATA:-stubs/Gateway/house.json}"
exec unshare -n bash -c '
  set -e
  ip link set lo up
  ip link set lo multicast on
  ip route add 224.0.0.0/4 dev lo
  dotnet stubs/Gateway/bin/Debug/net10.0/Gateway.dll --data "$GATEWAY_DATA" --address 127.0.0.1 --port 8090 &
  gateway=$!
  trap "kill $gateway 2>/dev/null" EXIT
  dotnet example/SimplHost/bin/Debug/net10.0/SimplHost.dll "$@"
' run.sh "${host_args[@]}"
