#!/bin/sh
# Runs a command in a private network namespace that has only loopback and one LAN-like interface
# (a veth pair with no way out), so that the tests' broadcasts, multicast and connections stay on this
# machine. Needs root, iproute2 and util-linux. The command runs without root's override of file
# permissions, so an unreadable folder is unreadable for the tests too, as for a user.
#   sh tests/rete_di_prova.sh COMMAND...
exec unshare -n -m sh -c '
  mount -t sysfs sysfs /sys &&
  ip link set lo up &&
  ip link add brirotest0 type veth peer name brirotest1 &&
  ip addr add 10.99.0.1/24 dev brirotest0 &&
  ip link set brirotest1 up && ip link set brirotest0 up &&
  ip route add 224.0.0.0/4 dev brirotest0 &&
  exec setpriv --bounding-set -dac_override,-dac_read_search "$@"' sh "$@"
