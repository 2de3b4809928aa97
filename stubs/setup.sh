#!/usr/bin/env bash
# Machine setup for the stand-in servers (stubs/Servers), which stand in for the app's outside servers: points
# their host names at 127.0.0.1 in /etc/hosts (one line, kept up to date), makes a local certificate authority and
# a server certificate for those names with openssl, and adds the authority to the system trust store, so the
# app's own URLs and certificate checks stay as written. Idempotent; run as root on Debian.
# Certificates go to $BOORU_STUBS_CERTS (default /var/lib/booru-stubs): ca.crt, server.crt, server.key.
set -euo pipefail
HOSTS="app.example services.example tags.services.example safebooru.org danbooru.donmai.us genericone.test
 konachan.test e621v2.test e621.test danbooru.test danbooruex.test derpibooru.test rails.test cure.test cursor.test
 ibsearch.test i1.ibsearch.test booruorghtml.test booruushtml.test shimmie2html.test standard.test denied.test"
HOSTS="$(echo $HOSTS)"
DIR="${BOORU_STUBS_CERTS:-/var/lib/booru-stubs}"
MARK="# booru-nav stand-in servers"
TRUSTED=/usr/local/share/ca-certificates/booru-nav-stand-in-ca.crt

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates >/dev/null
fi

# /etc/hosts may be a mount point, so it is rewritten in place rather than replaced.
line="127.0.0.1 $HOSTS $MARK"
if ! grep -qxF "$line" /etc/hosts; then
	tmp="$(mktemp)"
	grep -vF "$MARK" /etc/hosts > "$tmp" || true
	echo "$line" >> "$tmp"
	cat "$tmp" > /etc/hosts
	rm -f "$tmp"
fi

mkdir -p "$DIR"
cd "$DIR"
if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt -subj "/CN=BooruNav stand-in CA" \
		-addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
san="$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)IP:127.0.0.1"
if [ ! -s server.crt ] || [ "$(cat server.san 2>/dev/null)" != "$san" ] || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 \
	|| ! openssl x509 -checkend 86400 -noout -in server.crt >/dev/null; then
	openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=app.example" 2>/dev/null
	printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
	openssl x509 -req -sha256 -days 825 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -extfile server.ext 2>/dev/null
	echo "$san" > server.san
fi

mkdir -p "$(dirname "$TRUSTED")"
if ! cmp -s ca.crt "$TRUSTED"; then
	cp ca.crt "$TRUSTED"
	update-ca-certificates >/dev/null 2>&1
fi
echo "stand-in setup done: hosts line in /etc/hosts, certificates in $DIR, CA trusted"
