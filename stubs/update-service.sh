#!/usr/bin/env bash
# Stand-in for the DravoLio update service: Debian's nginx serves FOLDER (manifest.json and the
# client files) as static files over HTTPS on 127.0.0.1:PORT, answering Range requests itself.
# Usage: stubs/update-service.sh FOLDER [PORT]   (PORT defaults to 8443)
# Its generated conf, pid and certificate live in stubs/.update-service/. On first use it makes a
# self-signed certificate for localhost and adds it to Mono's user trust store.
set -e
root=$(cd "$1" && pwd)
port=${2:-8443}
state="$(cd "$(dirname "$0")" && pwd)/.update-service"
mkdir -p "$state"
if [ ! -f "$state/cert.pem" ]; then
    # A subject of its own (a random O=) keeps it apart from certificates made by other checkouts.
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$state/key.pem" -out "$state/cert.pem" \
        -subj "/CN=localhost/O=update-service-$(openssl rand -hex 8)" -addext "subjectAltName=DNS:localhost" 2>/dev/null
    cert-sync --user "$state/cert.pem" >/dev/null
fi
cat > "$state/nginx-$port.conf" <<CONF
daemon off;
master_process off;
user root;
pid $state/nginx-$port.pid;
events {}
http {
    access_log off;
    types { application/json json; }
    default_type application/octet-stream;
    server {
        listen 127.0.0.1:$port ssl;
        ssl_certificate $state/cert.pem;
        ssl_certificate_key $state/key.pem;
        root $root;
    }
}
CONF
exec nginx -e stderr -p "$state" -c "$state/nginx-$port.conf"
