#!/usr/bin/env bash
# Serves a folder over HTTP with Debian's nginx on 127.0.0.1:PORT, Range requests (206) included,
# as the launcher's source. "stop" as third argument ends it.
# Usage: examples/serve-store.sh ROOT PORT [stop]
set -e
root=$(realpath -m "$1")
port=$2
run=/tmp/serve-store-$port
conf=$run/nginx.conf
if [ "$3" = stop ]; then
  nginx -p "$run" -c "$conf" -s stop
  exit 0
fi
mkdir -p "$run"
cat > "$conf" <<CONF
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$port;
    root $root;
  }
}
CONF
nginx -p "$run" -c "$conf"
echo "serving $root at http://127.0.0.1:$port/"
