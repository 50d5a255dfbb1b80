#!/bin/bash
# Stand-in for the IIS web host: starts and stops the intranet site (002_GalteMexSoftTokensWebsiteIntrane/src)
# on http://localhost:8080/ with nginx in front of fastcgi-mono-server4, and the SMTP stand-in
# (stubs/site/smtp) on 127.0.0.1:2525.
#   stubs/site/site.sh start | stop | status
# Runtime files (nginx config, pids, logs, temp) go to stubs/run/site/ (git-ignored); sent mail lands
# as .eml files in stubs/run/site/mail/ (web.config's pickup folder /tmp/intranet-site-mail links there).
# SITE_DIR, SITE_RUN, SITE_PORT and SITE_FCGI_PORT override the defaults (e.g. to run a second copy).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
ROOT=$(cd "$HERE/../.." && pwd)
SITE=${SITE_DIR:-$ROOT/002_GalteMexSoftTokensWebsiteIntrane/src}
RUN=${SITE_RUN:-$ROOT/stubs/run/site}
PORT=${SITE_PORT:-8080}
FCGI=${SITE_FCGI_PORT:-9080}
SMTP=2525
SINK=$HERE/smtp/bin/Debug/net48/SmtpSink.exe
MAILDIR=/tmp/intranet-site-mail

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

start() {
  if [ ! -f "$SITE/bin/GalteMex.SoftTokens.Website.Intranet.dll" ]; then
    dotnet build "$ROOT/002_GalteMexSoftTokensWebsiteIntrane/GalteMex.SoftTokens.Website.Intranet.csproj" -v q -nologo
  fi
  [ -f "$SINK" ] || dotnet build "$HERE/smtp/SmtpSink.csproj" -v q -nologo
  mkdir -p "$RUN/tmp" "$RUN/home" "$RUN/mail"
  ln -sfn "$RUN/mail" "$MAILDIR"
  if ! listening "$SMTP"; then
    nohup mono "$SINK" "$SMTP" "$RUN/mail" >"$RUN/smtp.out" 2>&1 &
    echo $! >"$RUN/smtp.pid"
  fi
  if ! listening "$FCGI"; then
    MONO_IOMAP=all HOME="$RUN/home" nohup fastcgi-mono-server4 --applications="/:$SITE" \
      --socket="tcp:127.0.0.1:$FCGI" --logfile="$RUN/fastcgi.log" --loglevels=Standard \
      >"$RUN/fastcgi.out" 2>&1 &
    echo $! >"$RUN/fastcgi.pid"
    for i in $(seq 100); do listening "$FCGI" && break; sleep 0.2; done
  fi
  sed -e "s#@RUN@#$RUN#g" -e "s#@SITE@#$SITE#g" -e "s#@PORT@#$PORT#g" -e "s#@FCGI@#$FCGI#g" \
    "$HERE/nginx.conf.template" >"$RUN/nginx.conf"
  if ! listening "$PORT"; then
    nginx -c "$RUN/nginx.conf" -p "$RUN" -g "daemon on;" 2>>"$RUN/nginx-error.log"
  fi
  # The first request compiles the pages; make it here so the site answers quickly afterwards.
  curl -s -o /dev/null --max-time 120 "http://localhost:$PORT/Logon.aspx" || true
  echo "site on http://localhost:$PORT/ (logs in $RUN)"
}

stop() {
  if [ -f "$RUN/nginx.pid" ]; then
    nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null || true
    rm -f "$RUN/nginx.pid"
  fi
  for p in fastcgi smtp; do
    if [ -f "$RUN/$p.pid" ]; then
      kill "$(cat "$RUN/$p.pid")" 2>/dev/null || true
      rm -f "$RUN/$p.pid"
    fi
  done
  echo "site stopped"
}

case "$1" in
  start) start ;;
  stop) stop ;;
  restart) stop; sleep 1; start ;;
  status) listening "$PORT" && listening "$FCGI" && echo "running on http://localhost:$PORT/" || { echo "not running"; exit 1; } ;;
  *) echo "usage: $0 start|stop|restart|status"; exit 2 ;;
esac
