#!/bin/sh
# Stand-in for Active Directory and the ADAM/LDS instance: starts or stops OpenLDAP slapd by hand on
# ldap://127.0.0.1:389/ (LDAP_URL overrides), its data freshly loaded from fabrikam.ldif into stubs/run/ldap.
# Usage: stubs/ldap/slapd.sh start|stop
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
RUN=$(dirname "$HERE")/run/ldap
URL=${LDAP_URL:-ldap://127.0.0.1:389/}

stop() {
	[ -f "$RUN/slapd.pid" ] || return 0
	PID=$(cat "$RUN/slapd.pid")
	kill "$PID" 2>/dev/null || true
	for i in $(seq 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
	rm -f "$RUN/slapd.pid"
}

case "$1" in
start)
	stop
	# The package's own system instance must not hold the port, nor start at boot.
	if [ -x /etc/init.d/slapd ]; then
		/etc/init.d/slapd stop >/dev/null 2>&1 || true
		update-rc.d slapd disable >/dev/null 2>&1 || true
	fi
	rm -rf "$RUN"
	mkdir -p "$RUN/data"
	sed "s#@LDAP@#$HERE#g; s#@RUN@#$RUN#g" "$HERE/slapd.conf.in" > "$RUN/slapd.conf"
	slapadd -q -f "$RUN/slapd.conf" -l "$HERE/fabrikam.ldif"
	slapd -f "$RUN/slapd.conf" -h "$URL"
	for i in $(seq 50); do
		ldapsearch -x -H "$URL" -b "dc=fabrikam,dc=example" -s base dn >/dev/null 2>&1 && { echo "slapd running on $URL"; exit 0; }
		sleep 0.1
	done
	echo "slapd did not answer on $URL" >&2
	exit 1
	;;
stop)
	stop
	;;
*)
	echo "usage: $0 start|stop" >&2
	exit 2
	;;
esac
