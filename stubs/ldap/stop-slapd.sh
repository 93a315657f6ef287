#!/bin/sh
# Stops the slapd started by start-slapd.sh DIR (default /tmp/zaldetix-slapd), by its pid file.
DIR=${1:-/tmp/zaldetix-slapd}
[ -f "$DIR/slapd.pid" ] && kill "$(cat "$DIR/slapd.pid")" && rm -f "$DIR/slapd.pid"
