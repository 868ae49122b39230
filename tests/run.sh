#!/usr/bin/env bash
# Builds everything, then runs all tests inside a fresh network namespace, so that no test traffic
# (multicast above all) can leave the machine: loopback, a veth pair eib0/eib1 with 10.99.0.1 on eib0,
# and the multicast route on eib0.
set -e
cd "$(dirname "$0")/.."
dotnet build EibnetIp.slnx -nologo -v q
unshare -rn sh -c '
  ip link set lo up
  ip link add eib0 type veth peer name eib1
  ip addr add 10.99.0.1/24 dev eib0
  ip link set eib0 up
  ip link set eib1 up
  ip route add 224.0.0.0/4 dev eib0
  MONO_IOMAP=all dotnet test EibnetIp.slnx --no-build -nologo "$@"
' sh "$@"
