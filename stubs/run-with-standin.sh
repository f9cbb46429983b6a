#!/usr/bin/env bash
# Stand-in try-out, not part of the service: starts the stand-in serial CAT radio on a pseudo-terminal
# and runs the service against it. The service only opens serial ports that the system lists, so it
# runs in a private mount namespace (unshare -m, needs root) where /sys/class/tty lists "tty" and
# /dev/tty is the stand-in's pseudo-terminal; LORVOLIA.json's radio uses serialPort /dev/tty.
# Usage: stubs/run-with-standin.sh [path/to/LORVOLIA.json]   (Ctrl+C stops both)
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
config="$(realpath "${1:-$root/LORVOLIA.json}")"
dotnet build "$root/stubs/StandInRadio" -v q -nologo >/dev/null
dotnet build "$root/LORVOLIA" -v q -nologo >/dev/null

out="$(mktemp)"
dotnet "$root/stubs/StandInRadio/bin/Debug/net10.0/StandInRadio.dll" serial </dev/null >"$out" &
radio=$!
trap 'kill $radio 2>/dev/null; rm -f "$out"' EXIT
for _ in $(seq 100); do grep -q '^PTY=' "$out" && break; sleep 0.1; done
pty="$(sed -n 's/^PTY=//p' "$out")"
echo "Stand-in radio on $pty"

unshare -m --propagation private bash -c '
  mount -t tmpfs tmpfs /sys/class/tty && mkdir -p /sys/class/tty/tty/device/tty
  mount --bind "$1" /dev/tty
  cd "$(dirname "$3")" && exec dotnet "$2/LORVOLIA/bin/Debug/net10.0/LORVOLIA.dll" "$3"' _ "$pty" "$root" "$config"
