#!/usr/bin/env bash
# Printer stand-in: CUPS with the cups-pdf virtual printer, queue "PDF" (the default printer).
# Printed pages arrive as PDF files in $OUT (cups-pdf's Out setting). Idempotent; run as root.
# System.Drawing already lays landscape pages out turned, yet also asks CUPS for landscape, so pstops turned every
# page after the first once more: the queue's PostScript filter drops the landscape and orientation-requested options.
set -e
OUT=${CUPS_PDF_OUT:-/var/spool/cups-pdf/BatchPrintCN}
need=()
for p in cups printer-driver-cups-pdf libgdiplus; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
mkdir -p "$OUT" && chmod 1777 "$OUT"
conf=/etc/cups/cups-pdf.conf
# Label 1 puts the job number before each file name, so files of the same title stay apart.
if ! grep -qx "Out $OUT" "$conf" || ! grep -qx "Label 1" "$conf"; then
  sed -i '/^Out /d; /^Label /d' "$conf" && printf 'Out %s\nLabel 1\n' "$OUT" >> "$conf"
fi
# A filter cheaper than pstops (66) for PostScript: pstops with the options less those two.
filter=/usr/lib/cups/filter/batchprintcn-pstops
script='#!/bin/sh
opts=$(printf "%s" "$5" | sed -E "s/(^| )(no)?landscape(=[^ ]*)?( |$)/ /g; s/(^| )orientation-requested=[^ ]*( |$)/ /g")
exec /usr/lib/cups/filter/pstops "$1" "$2" "$3" "$4" "$opts" ${6:+"$6"}'
convs='application/postscript application/vnd.cups-postscript 65 batchprintcn-pstops'
changed=
if [ "$(cat "$filter" 2>/dev/null)" != "$script" ]; then printf '%s\n' "$script" > "$filter" && chmod 755 "$filter"; changed=1; fi
if [ "$(cat /etc/cups/batchprintcn.convs 2>/dev/null)" != "$convs" ]; then echo "$convs" > /etc/cups/batchprintcn.convs; changed=1; fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then cupsd; sleep 1
elif [ -n "$changed" ]; then pkill -HUP -x cupsd; sleep 1; fi
for i in $(seq 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
if ! lpstat -v PDF >/dev/null 2>&1; then
  ppd=$(lpinfo -m | awk '/CUPS-PDF/ {print $1; exit}')
  lpadmin -p PDF -E -v cups-pdf:/ -m "$ppd"
fi
cupsenable PDF && cupsaccept PDF && lpadmin -d PDF
echo "cups-pdf 队列 PDF 已就绪，输出目录：$OUT"
