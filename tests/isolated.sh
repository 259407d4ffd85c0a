#!/usr/bin/env bash
# Runs CMD... in a new network namespace that only it sees: lo, and a veth pair wv0 (10.77.0.1/24) and
# wv1 (10.77.0.2/24) with both ends inside, a default route via 10.77.0.2 on wv0, and stubs/ first on PATH.
# UDP discovery and the LAN scan run only in here, never on the machine's own interfaces.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
exec unshare -n bash -c '
set -euo pipefail
ip link set lo up
ip link add wv0 type veth peer name wv1
ip addr add 10.77.0.1/24 dev wv0
ip addr add 10.77.0.2/24 dev wv1
ip link set wv0 up
ip link set wv1 up
ip route add default via 10.77.0.2 dev wv0
export PATH="$0/stubs:$PATH"
exec "$@"' "$root" "$@"
