#!/bin/bash
# Stops what stubs/start.sh started: nginx on 80/443, the GalteMex server stand-in, the site and slapd.
# "stop.sh server" stops only the first two.
STUBS=$(cd "$(dirname "$0")" && pwd)
RUN=$STUBS/run/server
if [ -f "$RUN/nginx.pid" ]; then
  nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null || kill "$(cat "$RUN/nginx.pid")" 2>/dev/null
  rm -f "$RUN/nginx.pid"
fi
if [ -f "$RUN/server.pid" ]; then
  kill "$(cat "$RUN/server.pid")" 2>/dev/null
  for i in $(seq 50); do kill -0 "$(cat "$RUN/server.pid")" 2>/dev/null || break; sleep 0.1; done
  rm -f "$RUN/server.pid"
fi
[ "$1" = server ] && exit 0
SITE_RUN=$STUBS/run/server-tests/run bash "$STUBS/site/site.sh" stop  # the copy tests/Server.Tests starts
bash "$STUBS/site/site.sh" stop
bash "$STUBS/ldap/slapd.sh" stop
