#!/bin/sh
# Stand-in for Active Directory: OpenLDAP's slapd serving the sample directory (directory.ldif,
# with the schema in ad.schema) on 127.0.0.1:$LDAP_PORT (3890), data in $RUN_DIR/slapd.
#   slapd.sh start | stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=${RUN_DIR:-/tmp/usersadbrowser}/slapd
port=${LDAP_PORT:-3890}
case "$1" in
start)
    "$0" stop
    rm -rf "$run" && mkdir -p "$run/db"
    printf 'dn:\ndefaultNamingContext: DC=localhost\n' > "$run/rootdse.ldif"
    cat > "$run/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $run/slapd.pid
rootDSE $run/rootdse.ldif
database mdb
suffix "DC=localhost"
directory $run/db
CONF
    slapadd -q -f "$run/slapd.conf" -l "$here/directory.ldif"
    slapd -f "$run/slapd.conf" -h "ldap://127.0.0.1:$port/"
    for i in 1 2 3 4 5 6 7 8 9 10; do ldapsearch -x -H "ldap://127.0.0.1:$port/" -s base -b "" >/dev/null 2>&1 && exit 0; sleep 0.5; done
    echo "slapd did not answer on port $port" >&2; exit 1 ;;
stop)
    [ -f "$run/slapd.pid" ] && kill "$(cat "$run/slapd.pid")" 2>/dev/null && sleep 0.5
    rm -f "$run/slapd.pid" ;;
*)
    echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
