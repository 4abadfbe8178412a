#!/bin/sh
# Installs what is missing (as root), starts the device stand-ins of stubs/devices, builds
# everything and runs all tests under Mono.
set -e
cd "$(dirname "$0")"

missing=
for need in mono:mono-complete socat:socat cupsd:cups-daemon lpadmin:cups-client gcc:gcc; do
    command -v "${need%%:*}" > /dev/null || missing="$missing ${need#*:}"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

# Printers: CUPS queues named like Zebra printers.
stubs/devices/printers.sh

# Serial printers: one that echoes like a loopback plug, one that only records.
devices=/tmp/zebra-devices
mkdir -p "$devices"
gcc -shared -fPIC -o "$devices/libmodemlines.so" stubs/devices/modemlines.c -ldl
stubs/devices/serial-printer.sh "$devices/serial" "$devices/serial.log" &
echoing=$!
stubs/devices/serial-printer.sh "$devices/silent" "$devices/silent.log" silent &
silent=$!
trap 'kill $echoing $silent' EXIT
for i in 1 2 3 4 5 6 7 8 9 10; do
    [ -e "$devices/serial" ] && [ -e "$devices/silent" ] && break
    sleep 0.5
done

dotnet build ZebraLabels.slnx
ZEBRA_SERIAL_PORT="$devices/serial" ZEBRA_SILENT_PORT="$devices/silent" ZEBRA_SILENT_RECORD="$devices/silent.log" \
    LD_PRELOAD="$devices/libmodemlines.so" dotnet test ZebraLabels.slnx --no-build
