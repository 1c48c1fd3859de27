#!/bin/bash
# Starts the test stand-ins (AD via ad/start.sh, DaldaTor core, CAS) for PelviVan; run as root.
# --tls: core serves https/wss with a throw-away CA (trusted system- and Mono-wide).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
RUN=/tmp/pelvivan-stubs TLS=/tmp/pelvivan-stubs/tls
mkdir -p "$RUN"
rc=0

grep -qw core.pelvivan.test /etc/hosts && grep -qw auth.pelvivan.test /etc/hosts ||
    echo '127.0.0.1 core.pelvivan.test auth.pelvivan.test' >>/etc/hosts

if [ -f "$HERE/ad/start.sh" ]; then
    bash "$HERE/ad/start.sh" || { echo "start.sh: ad/start.sh failed" >&2; rc=1; }
else
    echo "start.sh: $HERE/ad/start.sh not found: skipping the AD stand-in"
fi

core_args=()
if [ "$1" = --tls ]; then
    if [ ! -f "$TLS/server.pfx" ]; then
        mkdir -p "$TLS" && cd "$TLS"
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj '/CN=PelviVan Test CA' \
            -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
            -keyout ca.key -out ca.pem 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -subj '/CN=core.pelvivan.test' \
            -keyout server.key -out server.csr 2>/dev/null
        printf '%s\n' 'subjectAltName=DNS:core.pelvivan.test,DNS:auth.pelvivan.test' \
            'basicConstraints=CA:FALSE' 'keyUsage=digitalSignature,keyEncipherment' \
            'extendedKeyUsage=serverAuth' >server.ext
        openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 825 \
            -extfile server.ext -out server.pem 2>/dev/null
        # Mono cannot read the newer PKCS#12 encryption, hence -legacy; the password is empty.
        openssl pkcs12 -export -legacy -in server.pem -inkey server.key -certfile ca.pem \
            -passout pass: -out server.pfx
        cd "$HERE"
    fi
    CA=/usr/local/share/ca-certificates/pelvivan-test-ca.crt
    cmp -s "$TLS/ca.pem" "$CA" || { cp "$TLS/ca.pem" "$CA" && update-ca-certificates; }
    core_args=(--cert "$TLS/server.pem" --key "$TLS/server.key")
fi

for name in core cas; do  # stop the stand-ins started last time
    pid=$(cat "$RUN/$name.pid" 2>/dev/null) || continue
    if grep -qs "$name.py" "/proc/$pid/cmdline"; then
        kill "$pid"
        for _ in $(seq 50); do [ -d "/proc/$pid" ] || break; sleep 0.1; done
    fi
    rm -f "$RUN/$name.pid"
done

start() {  # name script args...
    local name=$1; shift
    nohup setsid /usr/bin/python3 "$@" >"$RUN/$name.log" 2>&1 &
    echo $! >"$RUN/$name.pid"
}
start core "$HERE/core/core.py" "${core_args[@]}"
start cas "$HERE/cas/cas.py"

for port in 8000 8888 9000 9001; do  # wait up to 15 s for each port
    for i in $(seq 150); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        [ "$i" = 150 ] && { echo "start.sh: nothing listens on :$port; see $RUN/*.log" >&2; exit 1; }
        sleep 0.1
    done
done
echo "stand-ins up: core http${core_args:+s}://core.pelvivan.test:8000 ws${core_args:+s}://auth.pelvivan.test:8888," \
    "CAS http://localhost:9000 ws://localhost:9001 (pids and logs in $RUN)"
exit $rc
