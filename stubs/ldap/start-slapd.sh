#!/bin/sh
# Starts Debian's slapd as a process of its own (not the system service) holding the stand-in
# Active Directory for ZALDETIX: own config/db under DIR, listening only on ldap://127.0.0.1:PORT.
# Usage: start-slapd.sh [DIR (default /tmp/zaldetix-slapd)] [PORT (default 3389)]
# Bind: cn=admin,dc=zaldetix,dc=local / secret (anonymous users may only bind). Stop: stop-slapd.sh DIR
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
DIR=${1:-/tmp/zaldetix-slapd}; PORT=${2:-3389}
mkdir -p "$DIR"; DIR=$(cd "$DIR" && pwd)
[ -f "$DIR/slapd.pid" ] && kill "$(cat "$DIR/slapd.pid")" 2>/dev/null && sleep 1 || true
rm -rf "$DIR/db"; mkdir -p "$DIR/db"
cat > "$DIR/slapd.conf" <<CONF
include $HERE/zaldetix.schema
pidfile $DIR/slapd.pid
argsfile $DIR/slapd.args
modulepath /usr/lib/ldap
moduleload back_mdb
access to dn.base="" by * read
access to dn.base="cn=Subschema" by * read
access to * by users read by anonymous auth
database mdb
maxsize 16777216
suffix "dc=zaldetix,dc=local"
rootdn "cn=admin,dc=zaldetix,dc=local"
rootpw secret
directory $DIR/db
CONF
slapadd -q -f "$DIR/slapd.conf" -l "$HERE/zaldetix.ldif"
slapd -f "$DIR/slapd.conf" -h "ldap://127.0.0.1:$PORT/"
for i in $(seq 50); do
  ldapsearch -x -LLL -H "ldap://127.0.0.1:$PORT" -s base -b "" namingContexts >/dev/null 2>&1 && { echo "slapd pid $(cat "$DIR/slapd.pid") on ldap://127.0.0.1:$PORT"; exit 0; }
  sleep 0.2
done
echo "slapd did not answer on 127.0.0.1:$PORT" >&2; exit 1
