#!/usr/bin/env bash
# Stand-in label printer (a printer is a device): a private CUPS server on 127.0.0.1 with one queue,
# "LabelPrinter", that prints to PDF files through Debian's cups-pdf instead of onto label paper.
# Mono's PrintDocument lists and prints through libcups, so the program is started with
# CUPS_SERVER=127.0.0.1:PORT and chooses "LabelPrinter"; every print job lands as a PDF in DIR/pdf
# (cups-pdf reads /etc/cups/cups-pdf-NAME.conf for the device cups-pdf:/NAME: one per PORT, removed
# when this cupsd ends).
# Needs the Debian packages cups-daemon, cups-client and printer-driver-cups-pdf; cupsd runs as root.
# Usage: stubs/labelprinter/run.sh DIR PORT      (prints the cupsd pid, returns when the queue is ready)
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd); port=$2
mkdir -p "$dir"/{conf,spool,cache,state,logs,tmp,pdf}
chmod 1777 "$dir/tmp"
cat > "$dir/conf/cupsd.conf" <<CONF
Listen 127.0.0.1:$port
WebInterface No
DefaultAuthType None
<Location />
  Order allow,deny
  Allow 127.0.0.1
</Location>
<Location /admin>
  Order allow,deny
  Allow 127.0.0.1
</Location>
CONF
cat > "$dir/conf/cups-files.conf" <<CONF
ServerRoot $dir/conf
RequestRoot $dir/spool
CacheDir $dir/cache
StateDir $dir/state
TempDir $dir/tmp
AccessLog $dir/logs/access_log
ErrorLog $dir/logs/error_log
PageLog $dir/logs/page_log
ServerBin /usr/lib/cups
DataDir /usr/share/cups
CONF
/usr/sbin/cupsd -f -c "$dir/conf/cupsd.conf" -s "$dir/conf/cups-files.conf" >"$dir/logs/cupsd.out" 2>&1 &
pid=$!
for _ in $(seq 50); do lpstat -h "127.0.0.1:$port" -r >/dev/null 2>&1 && break; sleep 0.2; done
conf=/etc/cups/cups-pdf-label$port.conf
sed "s|^Out .*|Out $dir/pdf|" /etc/cups/cups-pdf.conf > "$conf"
(while kill -0 "$pid" 2>/dev/null; do sleep 1; done; rm -f "$conf") >/dev/null 2>&1 &
# A scheduler that has just started may still refuse the first lpadmin: try a few times.
for _ in $(seq 10); do lpadmin -h "127.0.0.1:$port" -p LabelPrinter -E -v "cups-pdf:/label$port" -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null && break; sleep 0.5; done
lpadmin -h "127.0.0.1:$port" -d LabelPrinter
echo "$pid"
