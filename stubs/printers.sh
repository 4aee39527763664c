#!/bin/bash
# Stand-in for the computer's Windows printers: Debian's CUPS with cups-pdf. Starts cupsd when it
# is not running and adds the queues "Labels" and "Receipts"; what they print lands as PDF files
# (cups-pdf's folder, ~/PDF by default).
set -e
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.1; done
for name in Labels Receipts; do
  lpstat -p "$name" >/dev/null 2>&1 || lpadmin -p "$name" -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -E
done
