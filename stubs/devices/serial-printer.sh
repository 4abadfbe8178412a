#!/bin/sh
# Serial device stand-in: a Zebra printer on a serial line. socat makes a pseudo terminal at PORT
# (the port the program opens); its far end records every byte that arrives in RECORD_FILE and,
# unless "silent" is given, echoes it back like a loopback plug. The program that opens PORT runs
# with LD_PRELOAD set to libmodemlines.so (built from modemlines.c) so that the pty has modem lines.
# Usage: serial-printer.sh PORT RECORD_FILE [silent]
port=$1
record=$2
if [ "$3" = silent ]; then
    far="cat >> '$record'"
else
    far="tee -a '$record'"
fi
exec socat pty,raw,echo=0,ignoreeof,link="$port" SYSTEM:"$far"
