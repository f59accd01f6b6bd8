#!/usr/bin/env bash
# Sets up, on this machine, the stand-ins for hosts it lacks: the control server server.example
# and Douyin's live/www/v.douyin.com (stubs/Server), not the real services. Run as root.
# Idempotent: a second run checks, finds everything in place and changes nothing.
#
#   stubs/setup.sh            local CA + server certificate, CA trusted (system store and Mono),
#                             /etc/hosts lines, then build and start the server unless it answers
#   stubs/setup.sh stop       stop the server this script started (by its pid file)
#   stubs/setup.sh restart    stop, then set up again (rebuilds)
#
# State, certificates, pid and log: /var/lib/quavitra-stubs (QUAVITRA_STUBS_STATE overrides).
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
state="${QUAVITRA_STUBS_STATE:-/var/lib/quavitra-stubs}"
names=(server.example live.douyin.com www.douyin.com v.douyin.com)
ca_store=/usr/local/share/ca-certificates/quavitra-stubs-ca.crt
project="$here/Server/Server.csproj"
dll="$here/Server/bin/Release/net10.0/QuaviTra.Stubs.dll"
pidfile="$state/server.pid"
log="$state/server.log"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1

say() { echo "stubs: $*"; }

answers() { curl -fsS --max-time 3 -o /dev/null https://server.example/api/client/version 2>/dev/null; }

our_pid() {
    # The pid in the pid file, only while that process is still our server.
    local pid
    pid="$(cat "$pidfile" 2>/dev/null || true)"
    [ -n "$pid" ] && [ -r "/proc/$pid/cmdline" ] && tr '\0' ' ' <"/proc/$pid/cmdline" | grep -q 'QuaviTra.Stubs.dll' && echo "$pid"
}

stop_server() {
    local pid i
    if pid="$(our_pid)"; then
        say "stopping server (pid $pid)"
        kill "$pid"
        for i in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
    fi
    rm -f "$pidfile" "$state/server.stamp"
}

make_certs() {
    mkdir -p "$state/logpacks"
    chmod 700 "$state"
    cd "$state"
    if [ ! -s ca.crt ] || [ ! -s ca.key ]; then
        say "creating local CA"
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
            -subj "/CN=QuaviTra stubs local CA" \
            -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
        rm -f server.crt
    fi
    local sans
    sans="$(printf 'DNS:%s,' "${names[@]}")"; sans="${sans%,}"
    if [ ! -s server.crt ] || [ ! -s server.key ] || [ ! -s server.pfx ] \
        || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 \
        || ! openssl x509 -in server.crt -noout -checkend 604800 >/dev/null \
        || ! openssl x509 -in server.crt -noout -ext subjectAltName | tr -d ' \n' | grep -qx "X509v3SubjectAlternativeName:$sans"; then
        say "creating server certificate for ${names[*]}"
        openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=${names[0]}" 2>/dev/null
        openssl x509 -req -sha256 -days 825 -in server.csr -CA ca.crt -CAkey ca.key -set_serial "0x$(openssl rand -hex 16)" \
            -out server.crt -extfile <(printf '%s\n' "subjectAltName=$sans" "basicConstraints=CA:FALSE" \
                "keyUsage=critical,digitalSignature,keyEncipherment" "extendedKeyUsage=serverAuth") 2>/dev/null
        openssl pkcs12 -export -in server.crt -inkey server.key -certfile ca.crt -out server.pfx -passout pass:
        rm -f server.csr
    fi
    chmod 600 ca.key server.key server.pfx
    cd - >/dev/null
}

trust_ca() {
    if ! cmp -s "$state/ca.crt" "$ca_store"; then
        say "adding the local CA to the system store"
        install -m 644 "$state/ca.crt" "$ca_store"
        update-ca-certificates >/dev/null 2>&1   # its mono-keystore hook syncs Mono's store too
    fi
    # Mono keeps its own store; import the CA there unless it already holds it.
    if command -v cert-sync >/dev/null && ! mono_trusts_ca; then
        say "adding the local CA to Mono's store"
        cert-sync --quiet "$ca_store" >/dev/null
        mono_trusts_ca || { say "Mono's store still lacks the CA"; exit 1; }
    fi
}

mono_trusts_ca() {
    # Mono's TLS (btls) reads new-certs/Trust, where each file is named <subject hash>.<n>.
    local h f ca
    h="$(openssl x509 -in "$state/ca.crt" -noout -subject_hash)"
    ca="$(openssl x509 -in "$state/ca.crt" -outform DER | sha256sum)"
    for f in /usr/share/.mono/new-certs/Trust/"$h".*; do
        [ -e "$f" ] && [ "$(openssl x509 -in "$f" -outform DER 2>/dev/null | sha256sum)" = "$ca" ] && return 0
    done
    return 1
}

map_hosts() {
    local n
    for n in "${names[@]}"; do
        if ! awk -v n="$n" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == n) f = 1 } END { exit !f }' /etc/hosts; then
            say "mapping $n to 127.0.0.1 in /etc/hosts"
            echo "127.0.0.1 $n" >>/etc/hosts
        fi
    done
}

start_server() {
    local stamp pid i
    stamp="$(cat "$here"/Server/*.cs "$project" "$here/../src/NorviLin/Protobuf.cs" | sha256sum | cut -d' ' -f1)"
    if answers && [ "$(cat "$state/server.stamp" 2>/dev/null)" = "$stamp" ]; then
        say "server already answers at https://server.example"
        return 0
    fi
    stop_server
    say "building stubs/Server"
    dotnet build "$project" -c Release -nologo -v quiet >"$state/build.log" 2>&1 \
        || { tail -n 30 "$state/build.log"; say "build failed (log: $state/build.log)"; exit 1; }
    say "starting server (log: $log)"
    echo "---- $(date '+%F %T') start" >>"$log"
    # The redirects hold for the whole subshell, so that nothing left running keeps the caller's output (a pipe) open.
    (cd "$(dirname "$dll")" && QUAVITRA_STUBS_STATE="$state" setsid bash -c 'echo $$ >"$1"; exec dotnet "$2"' _ "$pidfile" "$dll" &) \
        </dev/null >>"$log" 2>&1
    for i in $(seq 120); do
        if answers; then
            echo "$stamp" >"$state/server.stamp"
            say "server answers at https://server.example (pid $(cat "$pidfile"))"
            return 0
        fi
        pid="$(cat "$pidfile" 2>/dev/null || true)"
        if [ -n "$pid" ] && ! kill -0 "$pid" 2>/dev/null; then break; fi
        sleep 0.5
    done
    tail -n 30 "$log"
    say "server did not answer at https://server.example/api/client/version"
    exit 1
}

[ "$(id -u)" = 0 ] || { say "run as root"; exit 1; }
case "${1:-start}" in
    start) make_certs; trust_ca; map_hosts; start_server ;;
    stop) stop_server ;;
    restart) stop_server; make_certs; trust_ca; map_hosts; start_server ;;
    *) echo "usage: $0 [start|stop|restart]" >&2; exit 2 ;;
esac
