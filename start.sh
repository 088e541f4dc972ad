#!/bin/bash
# Starts the program: the web host (fastcgi-mono-server4 behind nginx) and, when it is there, the
# bundle repository stand-in. Builds first if web/bin is missing. Stop with Ctrl+C.
# Settings (environment): WEB_ROOT, PORT (8080), FCGI_PORT (9000), REPO_PORT (8081),
# REPO_FCGI_PORT (9001), RUN_DIR (run/, for nginx's config, pid, temp files and logs).
set -e
cd "$(dirname "$0")"
TOP=$(pwd)
WEB_ROOT=$(realpath "${WEB_ROOT:-web}")
REPO_ROOT=$(realpath -m "${REPO_ROOT:-stubs/BundleRepository}")
PORT=${PORT:-8080}; FCGI_PORT=${FCGI_PORT:-9000}
REPO_PORT=${REPO_PORT:-8081}; REPO_FCGI_PORT=${REPO_FCGI_PORT:-9001}
RUN_DIR=$(realpath -m "${RUN_DIR:-run}")
export MONO_IOMAP=all
# Set by dotnet (e.g. under dotnet test), it keeps a restarted application from compiling its pages.
unset DOTNET_HOST_PATH
[ -d "$WEB_ROOT/bin" ] || dotnet build RenviNor.sln
mkdir -p "$RUN_DIR"

server() { # listen port, fastcgi port, root
  cat <<CONF
  server {
    listen 127.0.0.1:$1;
    root $3;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_index default.aspx;
      fastcgi_pass 127.0.0.1:$2;
    }
  }
CONF
}

{
  echo "daemon off; pid $RUN_DIR/nginx.pid; error_log $RUN_DIR/nginx-error.log;"
  echo "events {} http { include /etc/nginx/mime.types; access_log off; client_body_temp_path $RUN_DIR;"
  echo "  proxy_temp_path $RUN_DIR; fastcgi_temp_path $RUN_DIR; uwsgi_temp_path $RUN_DIR; scgi_temp_path $RUN_DIR;"
  server "$PORT" "$FCGI_PORT" "$WEB_ROOT"
  [ -d "$REPO_ROOT/bin" ] && server "$REPO_PORT" "$REPO_FCGI_PORT" "$REPO_ROOT"
  echo "}"
} > "$RUN_DIR/nginx.conf"

trap 'kill $(jobs -p) 2>/dev/null' EXIT
fastcgi-mono-server4 /applications=/:"$WEB_ROOT" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN_DIR/web.log" 2>&1 &
if [ -d "$REPO_ROOT/bin" ]; then
  fastcgi-mono-server4 /applications=/:"$REPO_ROOT" /socket=tcp:127.0.0.1:$REPO_FCGI_PORT > "$RUN_DIR/repository.log" 2>&1 &
fi
nginx -c "$RUN_DIR/nginx.conf" -p "$RUN_DIR" &
echo "Serving $WEB_ROOT on http://127.0.0.1:$PORT/ (Ctrl+C stops)"
wait
