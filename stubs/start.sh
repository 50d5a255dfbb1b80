#!/bin/bash
# Starts every stand-in (see stubs/README lines in the project README):
#   slapd (stubs/ldap/slapd.sh), the intranet site on :8080 (stubs/site/site.sh), the GalteMex server
#   stand-in (stubs/server, port 8081) and nginx on 80/443 for mobile.fabrikam.example,
#   mobile.galtemex.example and updates.example.
# It makes a throwaway CA and server certificate under stubs/run/server/tls (never committed), trusts the
# CA in Mono's machine store (written as root, so that every user of the machine trusts it), maps the
# three host names to 127.0.0.1 in /etc/hosts and fills the update folder from the built WindowsSoftToken.exe.
# Environment: TIME_OFFSET (seconds added to the server's clock, default 0), NEWEST_VERSION (content of
# newestVersion.txt, default the built app's file version), SERVER_PORT (default 8081).
set -e
STUBS=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$STUBS")
RUN=$STUBS/run/server
PORT=${SERVER_PORT:-8081}
APP=$ROOT/004_DesktopSoftToken/bin/Debug/net48/WindowsSoftToken.exe
SERVER=$STUBS/server/bin/Debug/net48/GalteMexServer.exe

bash "$STUBS/stop.sh" server
mkdir -p "$RUN/tmp" "$RUN/tls" "$RUN/updates"

# Host names
for h in updates.example mobile.fabrikam.example mobile.galtemex.example; do
  grep -qE "^127\.0\.0\.1[[:space:]].*\b$h\b" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

# Throwaway CA and server certificate, trusted by Mono
if [ ! -f "$RUN/tls/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Stand-in test CA" \
    -keyout "$RUN/tls/ca.key" -out "$RUN/tls/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=mobile.galtemex.example" \
    -keyout "$RUN/tls/server.key" -out "$RUN/tls/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:mobile.galtemex.example,DNS:mobile.fabrikam.example,DNS:updates.example\n' > "$RUN/tls/san.ext"
  openssl x509 -req -in "$RUN/tls/server.csr" -CA "$RUN/tls/ca.crt" -CAkey "$RUN/tls/ca.key" -CAcreateserial \
    -days 30 -extfile "$RUN/tls/san.ext" -out "$RUN/tls/server.crt" 2>/dev/null
fi
TRUST=/usr/share/.mono/new-certs/Trust
mkdir -p "$TRUST"
cp "$RUN/tls/ca.crt" "$TRUST/$(openssl x509 -hash -noout -in "$RUN/tls/ca.crt").0"

# Builds (only what is missing)
[ -f "$SERVER" ] || dotnet build "$STUBS/server/GalteMexServer.csproj" -v q -nologo
[ -f "$APP" ] || dotnet build "$ROOT/004_DesktopSoftToken/DesktopSoftToken.csproj" -v q -nologo || true

# Update folder
if [ -f "$APP" ]; then
  cp "$APP" "$RUN/updates/WindowsSoftToken.exe"
  echo "${NEWEST_VERSION:-$(csharp -e "print(System.Diagnostics.FileVersionInfo.GetVersionInfo(\"$APP\").FileVersion)")}" > "$RUN/updates/newestVersion.txt"
fi

# Directory and site
bash "$STUBS/ldap/slapd.sh" start
bash "$STUBS/site/site.sh" start

# Server stand-in and its nginx
MONO_IOMAP=all nohup mono "$SERVER" --port "$PORT" --time-offset "${TIME_OFFSET:-0}" --sms-log "$RUN/sms.log" \
  > "$RUN/server.log" 2>&1 &
echo $! > "$RUN/server.pid"
for i in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.1; done
sed "s#@RUN@#$RUN#g; s#@PORT@#$PORT#g" "$STUBS/server/nginx.conf.template" > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf"
echo "GalteMex server stand-in on :$PORT behind nginx (80/443); SMS log $RUN/sms.log"
