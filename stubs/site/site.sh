#!/bin/bash
# Stand-in for the IIS web host: starts and stops the intranet site (002_GalteMexSoftTokensWebsiteIntrane/src)
# on http://localhost:8080/ with nginx in front of fastcgi-mono-server4, and the SMTP stand-in
# (stubs/site/smtp) on 127.0.0.1:2525.
#   stubs/site/site.sh start | stop | status
# Runtime files (nginx config, pids, logs, temp) go to stubs/run/site/ (git-ignored); sent mail lands
# as .eml files in stubs/run/site/mail/ (web.config's pickup folder /tmp/intranet-site-mail links there).
# SITE_DIR, SITE_RUN, SITE_PORT and SITE_FCGI_PORT override the defaults (e.g. to run a second copy).
# web.config is the production setup. SITE_MODE=test serves a copy of the site with "external URL" = test
# (test mode) from stubs/run/site-test/site on http://localhost:8090/; mail still lands in stubs/run/site/mail.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
ROOT=$(cd "$HERE/../.." && pwd)
SRC=$ROOT/002_GalteMexSoftTokensWebsiteIntrane/src
SITE=${SITE_DIR:-$SRC}
RUN=${SITE_RUN:-$ROOT/stubs/run/site}
PORT=${SITE_PORT:-8080}
FCGI=${SITE_FCGI_PORT:-9080}
if [ "$SITE_MODE" = test ]; then
  RUN=${SITE_RUN:-$ROOT/stubs/run/site-test}
  SITE=${SITE_DIR:-$RUN/site}
  PORT=${SITE_PORT:-8090}
  FCGI=${SITE_FCGI_PORT:-9090}
fi
MAIL=$ROOT/stubs/run/site/mail
SMTP=2525
SINK=$HERE/smtp/bin/Debug/net48/SmtpSink.exe
MAILDIR=/tmp/intranet-site-mail

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

start() {
  if [ ! -f "$SRC/bin/GalteMex.SoftTokens.Website.Intranet.dll" ]; then
    dotnet build "$ROOT/002_GalteMexSoftTokensWebsiteIntrane/GalteMex.SoftTokens.Website.Intranet.csproj" -v q -nologo
  fi
  [ -f "$SINK" ] || dotnet build "$HERE/smtp/SmtpSink.csproj" -v q -nologo
  mkdir -p "$RUN/tmp" "$RUN/home/.config/.mono" "$MAIL"
  if [ "$SITE_MODE" = test ] && ! kill -0 "$(cat "$RUN/fastcgi.pid" 2>/dev/null)" 2>/dev/null; then
    rm -rf "$SITE" && cp -r "$SRC" "$SITE"
    sed -i 's#<add key="external URL" value="[^"]*"#<add key="external URL" value="test"#' "$SITE/web.config"
  fi
  ln -sfn "$MAIL" "$MAILDIR"
  if ! listening "$SMTP"; then
    nohup mono "$SINK" "$SMTP" "$MAIL" >"$MAIL/../smtp.out" 2>&1 &
    echo $! >"$MAIL/../smtp.pid"
    for i in $(seq 100); do listening "$SMTP" && break; sleep 0.1; done
  fi
  if ! kill -0 "$(cat "$RUN/fastcgi.pid" 2>/dev/null)" 2>/dev/null; then
    # As IIS does with its worker process, a server that ended (Mono may crash while the site unloads
    # itself) is started again.
    MONO_IOMAP=all HOME="$RUN/home" nohup bash -c "while :; do fastcgi-mono-server4 --applications='/:$SITE' \
      --socket='tcp:127.0.0.1:$FCGI' --logfile='$RUN/fastcgi.log' --loglevels=Standard; sleep 1; done" \
      >"$RUN/fastcgi.out" 2>&1 &
    echo $! >"$RUN/fastcgi.pid"
  fi
  for i in $(seq 100); do listening "$FCGI" && break; sleep 0.2; done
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
  # The SMTP stand-in is shared by every copy: only the default site's stop ends it.
  for p in "$RUN/fastcgi.pid" $([ "$RUN" = "$ROOT/stubs/run/site" ] && echo "$MAIL/../smtp.pid"); do
    if [ -f "$p" ]; then
      kids=$(pgrep -P "$(cat "$p")" || true)
      kill "$(cat "$p")" $kids 2>/dev/null || true
      rm -f "$p"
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
