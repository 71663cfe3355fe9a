#!/bin/sh
# Starts the example host site: builds, starts the directory stand-in (stubs/ad/slapd.sh), serves
# this folder at http://127.0.0.1:$SITE_PORT/ (8080) with fastcgi-mono-server4 behind nginx.
#   site.sh start | stop | test   (test: start, run the tests against it, stop)
set -e
here=$(cd "$(dirname "$0")" && pwd)
export RUN_DIR=${RUN_DIR:-/tmp/usersadbrowser}
export LDAP_PORT=${LDAP_PORT:-3890}
export LDAP_SERVER=127.0.0.1:$LDAP_PORT
port=${SITE_PORT:-8080}
fcgi=${FASTCGI_PORT:-9090}
export SITE_URL=http://127.0.0.1:$port/
run=$RUN_DIR/site
case "$1" in
start)
    "$0" stop
    dotnet build "$here/../UsersADBrowser.slnx" -v q -nologo
    "$here/../stubs/ad/slapd.sh" start
    mkdir -p "$run"
    cat > "$run/nginx.conf" <<CONF
daemon on;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $here;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_index Default.aspx;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fcgi;
        }
    }
}
CONF
    nohup fastcgi-mono-server4 /applications=/:"$here"/ /socket=tcp:127.0.0.1:$fcgi > "$run/fastcgi.log" 2>&1 &
    echo $! > "$run/fastcgi.pid"
    nginx -c "$run/nginx.conf"
    for i in $(seq 60); do
        case $(curl -s -o /dev/null -w '%{http_code}' "$SITE_URL") in
            000|502) sleep 1 ;;
            *) echo "The site is at $SITE_URL"; exit 0 ;;
        esac
    done
    echo "the site did not answer; see $run" >&2; exit 1 ;;
stop)
    for p in nginx fastcgi; do
        [ -f "$run/$p.pid" ] && kill "$(cat "$run/$p.pid")" 2>/dev/null || true
        rm -f "$run/$p.pid"
    done
    "$here/../stubs/ad/slapd.sh" stop ;;
test)
    "$0" start
    rc=0
    dotnet test "$here/../UsersADBrowser.slnx" --no-build || rc=$?
    "$0" stop
    exit $rc ;;
*)
    echo "usage: $0 start|stop|test" >&2; exit 2 ;;
esac
