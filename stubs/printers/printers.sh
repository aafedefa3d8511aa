#!/bin/bash
# Printer stand-ins: printers.sh start|stop RUNDIR runs/stops snmpd (UDP 16100) and the web pages (TCP 16180) on 127.0.0.1-3
dir=$(cd "$(dirname "$0")" && pwd)
[ -n "$2" ] || { echo "usage: $0 start|stop RUNDIR" >&2; exit 2; }
mkdir -p "$2" && run=$(cd "$2" && pwd)
case "$1" in
start)
  for n in 1 2 3; do
    mkdir -p "$run/snmpd$n"
    SNMPCONFPATH="$run/snmpd$n" SNMP_PERSISTENT_DIR="$run/snmpd$n" MIBS= /usr/sbin/snmpd -f -Lf "$run/snmpd$n.log" -C -c "$dir/printer$n.conf" \
      -p "$run/snmpd$n.pid" -I override,vacm_conf,usmConf,snmpEngine 127.0.0.$n:16100 </dev/null >/dev/null 2>&1 &
    python3 "$dir/web.py" 127.0.0.$n 16180 "$dir/www$n" </dev/null >"$run/web$n.log" 2>&1 &
    echo $! >"$run/web$n.pid"
  done
  for n in 1 2 3; do
    for i in $(seq 50); do
      MIBS= snmpget -v1 -c public -t 1 -r 0 127.0.0.$n:16100 1.3.6.1.2.1.1.5.0 >/dev/null 2>&1 && (: >/dev/tcp/127.0.0.$n/16180) 2>/dev/null && continue 2
      sleep 0.2
    done
    echo "printer $n did not start (see $run)" >&2; exit 1
  done ;;
stop)
  for f in "$run"/snmpd?.pid "$run"/web?.pid; do [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null; rm -f "$f"; done ;;
*) echo "usage: $0 start|stop RUNDIR" >&2; exit 2 ;;
esac
