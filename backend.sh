#!/usr/bin/env bash
# ./backend.sh test   install what is missing, start PostgreSQL with stubs/db loaded, build, and run the tests
#                     (the site is started for them and stopped afterwards)
# ./backend.sh start  the same up to the build, then serve web/ at 127.0.0.1:$PORT (default 8080) in the
#                     foreground, through nginx and mono's FastCGI server ($FASTCGI_PORT, default 9000); Ctrl-C stops it
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
SUDO=$([ "$(id -u)" = 0 ] || echo sudo)

install_missing() {
    local missing=()
    for package in mono-complete postgresql mono-fastcgi-server4 nginx; do
        dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
    done
    if [ ${#missing[@]} -gt 0 ]; then
        $SUDO apt-get update
        $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
    fi
}

start_database() {
    $SUDO pg_ctlcluster 15 main status >/dev/null || $SUDO pg_ctlcluster 15 main start
    $SUDO runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE milerel LOGIN PASSWORD ''milerel''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'milerel')\gexec
SELECT 'CREATE DATABASE milerel OWNER milerel' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'milerel')\gexec
SQL
    PGPASSWORD=milerel PGOPTIONS='-c client_min_messages=warning' psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U milerel -d milerel \
        -f stubs/db/schema.sql -f stubs/db/sample-data.sql
}

start_site() { # starts FastCGI server and nginx in the background; their output goes to $1
    RUN=$(mktemp -d)
    mkdir -p /tmp/milerel-uploads
    cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $RUN;
    fastcgi_temp_path $RUN;
    server {
        listen 127.0.0.1:$PORT;
        root $ROOT/web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF
    fastcgi-mono-server4 --applications=/:"$ROOT/web" --socket=tcp:127.0.0.1:"$FASTCGI_PORT" >>"$1" 2>&1 &
    SITE_PIDS="$!"
    nginx -c "$RUN/nginx.conf" >>"$1" 2>&1 &
    SITE_PIDS="$SITE_PIDS $!"
    trap 'kill $SITE_PIDS 2>/dev/null; wait; rm -rf "$RUN"' EXIT
    trap 'exit 130' INT TERM
    for _ in $(seq 60); do
        curl -s -o /dev/null "http://127.0.0.1:$PORT/" && return 0
        sleep 1
    done
    echo "the site did not answer at 127.0.0.1:$PORT" >&2
    return 1
}

install_missing
start_database
dotnet build
case "${1:-}" in
    test)
        export SITE_URL="http://127.0.0.1:$PORT/" SITE_LOG
        SITE_LOG=$(mktemp)
        start_site "$SITE_LOG"
        dotnet test --no-build --logger "console;verbosity=normal"
        ;;
    start)
        start_site /dev/stdout
        echo "serving $ROOT/web at http://127.0.0.1:$PORT/ (Ctrl-C stops it)"
        wait
        ;;
    *)
        echo "usage: $0 test|start" >&2
        exit 2
        ;;
esac
