#!/usr/bin/env bash
# Serves the service at http://127.0.0.1:$PORT/Service1.svc (PORT 8080 unless set) through Mono's
# FastCGI server behind nginx, in IIS's place. Installs and builds first unless NO_BUILD=1; SITE may
# name a copy of the built site. Creates the database from wDrive.sql when it is missing.
# Ctrl-C or SIGTERM stops both servers.
set -e
cd "$(dirname "$0")"
[ -n "$NO_BUILD" ] || bash build.sh
SITE=$(cd "${SITE:-src/WcfService1TestUploader}" && pwd)
PORT=${PORT:-8080}
RUN=$(mktemp -d)

db=$(sed -n 's/.*key="sqlConn" value="Data Source=\([^;"]*\).*/\1/p' "$SITE/Web.config")
if [ ! -f "$db" ]; then
  mkdir -p "$(dirname "$db")"
  sqlite3 "$db" < "$SITE/wDrive.sql"
fi

cat > "$RUN/nginx.conf" <<CONF
daemon off;
user $(id -un);
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  proxy_temp_path $RUN/proxy;
  uwsgi_temp_path $RUN/uwsgi;
  scgi_temp_path $RUN/scgi;
  client_max_body_size 0;
  server {
    listen 127.0.0.1:$PORT;
    root $SITE;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_read_timeout 600s;
      fastcgi_pass unix:$RUN/fastcgi.sock;
    }
  }
}
CONF

trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$SITE" /socket=unix:"$RUN/fastcgi.sock" &
nginx -c "$RUN/nginx.conf" &
echo "Serving http://127.0.0.1:$PORT/Service1.svc (Ctrl-C stops)"
wait
