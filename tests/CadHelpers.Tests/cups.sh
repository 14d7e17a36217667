#!/usr/bin/env bash
# Test printer for CadHelpers.Tests: `cups.sh start` installs Debian's CUPS and cups-pdf when missing, starts cupsd
# in the background (its PID in $DIR/cupsd.pid) and adds the cups-pdf queue CadTestPDF, which writes one PDF per
# job into $DIR/out; `cups.sh stop` removes the queue and its files and ends that cupsd by its PID (a cupsd that was
# already running is left alone). Run as root.
set -uo pipefail
QUEUE=CadTestPDF
DIR=/tmp/cadhelpers-cups
PIDFILE=$DIR/cupsd.pid

running() { lpstat -r 2>/dev/null | grep -q "is running"; }

start() {
	if ! command -v cupsd >/dev/null || [ ! -x /usr/lib/cups/backend/cups-pdf ]; then
		apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups cups-pdf >/dev/null || return 1
	fi
	mkdir -p "$DIR/out"
	if ! running; then
		cupsd -f >"$DIR/cupsd.log" 2>&1 &
		echo $! >"$PIDFILE"
		for _ in $(seq 50); do running && break; sleep 0.2; done
		running || { echo "cupsd did not start" >&2; cat "$DIR/cupsd.log" >&2; return 1; }
	fi
	# cups-pdf reads /etc/cups/cups-pdf-<name>.conf for the device cups-pdf:/<name>; Label 2 keeps one file per job.
	printf 'Out %s/out\nLabel 2\nAnonDirName %s/out\n' "$DIR" "$DIR" >/etc/cups/cups-pdf-$QUEUE.conf
	lpadmin -p "$QUEUE" -E -v "cups-pdf:/$QUEUE" -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd || return 1
	cupsenable "$QUEUE" && cupsaccept "$QUEUE"
	lpstat -p "$QUEUE"
}

stop() {
	lpadmin -x "$QUEUE" 2>/dev/null
	rm -f /etc/cups/cups-pdf-$QUEUE.conf
	rm -rf "$DIR/out"
	if [ -f "$PIDFILE" ]; then
		pid=$(cat "$PIDFILE")
		kill "$pid" 2>/dev/null
		for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
		rm -f "$PIDFILE"
	fi
	return 0
}

case "${1:-}" in
	start) start ;;
	stop) stop ;;
	*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
