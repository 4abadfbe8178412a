#!/bin/sh
# Printer stand-ins: starts CUPS (cupsd) if it is not running and adds print queues named like
# installed Zebra printers, and one that is not a Zebra, each printing to /dev/null.
running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
running || cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do running && break; sleep 1; done
for queue in Zebra_ZD420 ZDesigner_LP_2844-Z Office_Laser; do
    lpadmin -p "$queue" -E -v file:///dev/null
done
