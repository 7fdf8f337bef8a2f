#!/usr/bin/env bash
# Stands in for a PC/SC host with a card reader and a card: starts the real pcscd (Debian), whose
# vsmartcard-vpcd driver shows readers "Virtual PCD 00 00" (card port 35963) and "Virtual PCD 00 01"
# (35964), and the virtual card stubs/vcard/vcard.py; stops each by the PID kept in RUNDIR.
# Usage:
#   stubs/pcsc.sh start RUNDIR [ATRHEX]   start pcscd (log RUNDIR/pcscd.log), and the card if ATRHEX is given
#   stubs/pcsc.sh card RUNDIR ATRHEX [PORT]  put a card with that ATR in (replaces the card), default port 35963
#   stubs/pcsc.sh nocard RUNDIR           take the card out (stops the card process)
#   stubs/pcsc.sh stop RUNDIR             stop the card and pcscd
# start, card and nocard return once pcscd has logged the readers, the insertion or the removal.
# Clients use pcscd's default socket /run/pcscd/pcscd.comm, so only one such pcscd runs at a time.
set -e
here=$(cd "$(dirname "$0")" && pwd)
cmd=${1:?usage: pcsc.sh start|card|nocard|stop RUNDIR [ATRHEX]} run=${2:?RUNDIR missing}
mkdir -p "$run"

kill_pid() { # kill_pid FILE: ends the process whose PID is in FILE and waits for it
	[ -f "$1" ] || return 0
	local pid; pid=$(cat "$1"); rm -f "$1"
	kill "$pid" 2>/dev/null || return 0
	for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || return 0; sleep 0.1; done
	kill -9 "$pid" 2>/dev/null || true
}

count() { grep -c "$1" "$run/pcscd.log" || true; }

wait_log() { # wait_log TEXT COUNT: waits (5 s at most) until pcscd has logged TEXT more than COUNT times
	for _ in $(seq 50); do [ "$(count "$1")" -gt "$2" ] && return 0; sleep 0.1; done
	echo "pcscd did not log: $1" >&2; return 1
}

stop_card() {
	[ -f "$run/card.pid" ] || return 0
	local n; n=$(count "Card Removed From")
	kill_pid "$run/card.pid"; wait_log "Card Removed From" "$n"
}

start_card() { # start_card ATRHEX [PORT]
	stop_card
	local reader n; reader="Virtual PCD 00 0$(( ${2:-35963} - 35963 ))"
	n=$(count "Card inserted into $reader")
	python3 "$here/vcard/vcard.py" "${1:?ATRHEX missing}" "${2:-35963}" > "$run/card.log" 2>&1 & echo $! > "$run/card.pid"
	wait_log "Card inserted into $reader" "$n"
}

case $cmd in
start)
	kill_pid "$run/card.pid"; kill_pid "$run/pcscd.pid"
	pcscd -f -i > "$run/pcscd.log" 2>&1 & echo $! > "$run/pcscd.pid"
	for _ in $(seq 100); do grep -q "Virtual PCD 00 01" "$run/pcscd.log" && break; sleep 0.1; done
	grep -q "Virtual PCD 00 01" "$run/pcscd.log" && kill -0 "$(cat "$run/pcscd.pid")" || { echo "pcscd did not start, see $run/pcscd.log" >&2; exit 1; }
	[ -z "$3" ] || start_card "$3" ;;
card)
	start_card "$3" "$4" ;;
nocard)
	stop_card ;;
stop)
	kill_pid "$run/card.pid"; kill_pid "$run/pcscd.pid" ;;
*)
	echo "unknown command $cmd" >&2; exit 2 ;;
esac
