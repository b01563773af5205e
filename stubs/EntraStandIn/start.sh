#!/usr/bin/env bash
# Starts (default) or stops the Graph / Entra ID stand-in on https://localhost:9443 (loopback only).
#   start.sh [start]   make certificates once, trust the TLS one, build, start, wait until it answers
#   start.sh stop
# State lives in ${ENTRA_STANDIN_DIR:-/var/lib/hybridad-entra}: TLS and client certificates, the
# id_token signing key, the build, the pid and log files, and standin.env (sourceable summary).
# Runs unattended as root (CI): no prompts, bounded waits.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
state="${ENTRA_STANDIN_DIR:-/var/lib/hybridad-entra}"
port=9443
pidfile="$state/standin.pid"
log="$state/standin.log"
info="$state/standin.env"
trusted=/usr/local/share/ca-certificates/hybridad-entra-standin.crt

running() { [[ -f $pidfile ]] && kill -0 "$(cat "$pidfile")" 2>/dev/null; }

report() {
    # shellcheck disable=SC1090
    source "$info"
    cat <<EOF
Entra stand-in running (pid $(cat "$pidfile"), log $log)
  tenant id        $ENTRA_TENANT_ID
  client id        $ENTRA_CLIENT_ID
  client cert      $state/app.crt.pem
  client key       $state/app.key.pem
  TLS cert         $state/tls.crt.pem (trusted as $trusted)
  Graph base URL   $GRAPH_BASE_URL
  authority        $ENTRA_AUTHORITY
  token endpoint   $ENTRA_TOKEN_ENDPOINT
  summary          $info
EOF
}

stop() {
    if running; then
        local pid; pid="$(cat "$pidfile")"
        kill "$pid"
        for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
        echo "Entra stand-in stopped (pid $pid)"
    else
        echo "Entra stand-in not running"
    fi
    rm -f "$pidfile" "$info"
}

need_tools() {
    local missing=()
    command -v openssl >/dev/null || missing+=(openssl)
    command -v curl >/dev/null || missing+=(curl)
    command -v update-ca-certificates >/dev/null || missing+=(ca-certificates)
    if ((${#missing[@]})); then
        DEBIAN_FRONTEND=noninteractive apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}" </dev/null
    fi
    command -v dotnet >/dev/null || { echo "dotnet SDK not found" >&2; exit 1; }
}

start() {
    if running && [[ -f $info ]]; then report; return 0; fi
    need_tools
    mkdir -p "$state"; chmod 700 "$state"

    # TLS: a self-signed certificate for localhost, made once (again when near expiry). Being
    # self-signed it is its own trust anchor in the system store, for curl and for .NET (which reads
    # OpenSSL's store on Linux); .NET refuses an anchor without CA:TRUE, hence the basic constraints.
    if [[ ! -s $state/tls.crt.pem || ! -s $state/tls.key.pem ]] || ! openssl x509 -checkend 86400 -noout -in "$state/tls.crt.pem" >/dev/null; then
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 -subj "/CN=localhost" \
            -keyout "$state/tls.key.pem" -out "$state/tls.crt.pem" \
            -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
            -addext "basicConstraints=critical,CA:TRUE,pathlen:0" \
            -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
            -addext "extendedKeyUsage=serverAuth" 2>/dev/null
        chmod 600 "$state/tls.key.pem"
    fi
    if ! cmp -s "$state/tls.crt.pem" "$trusted"; then
        install -D -m 644 "$state/tls.crt.pem" "$trusted"
        update-ca-certificates >/dev/null 2>&1 || { echo "update-ca-certificates failed" >&2; exit 1; }
    fi

    # The console's client certificate, registered here for the seed's client id.
    if [[ ! -s $state/app.crt.pem || ! -s $state/app.key.pem ]]; then
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 730 -subj "/CN=Hybrid AD Manager (stand-in client)" \
            -keyout "$state/app.key.pem" -out "$state/app.crt.pem" 2>/dev/null
        chmod 600 "$state/app.key.pem"
    fi

    export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1
    dotnet build "$here/EntraStandIn.csproj" -c Release -o "$state/bin" -nologo -v quiet </dev/null >"$state/build.log" 2>&1 \
        || { cat "$state/build.log" >&2; exit 1; }

    rm -f "$info"
    # setsid: the stand-in outlives the shell (and process group) that started it.
    # One log line pair per request (Hosting.Diagnostics), the rest of ASP.NET Core only on warnings.
    (cd "$state" && ASPNETCORE_ENVIRONMENT=Production exec setsid dotnet "$state/bin/EntraStandIn.dll" \
        --Logging:LogLevel:Microsoft.AspNetCore=Warning --Logging:LogLevel:Microsoft.AspNetCore.Hosting.Diagnostics=Information \
        --StandIn:Seed="$here/seed.json" --StandIn:Port="$port" \
        --StandIn:TlsCert="$state/tls.crt.pem" --StandIn:TlsKey="$state/tls.key.pem" \
        --StandIn:ClientCert="$state/app.crt.pem" --StandIn:SigningKey="$state/oidc-signing.key.pem" \
        --StandIn:InfoFile="$info" </dev/null >"$log" 2>&1) &
    echo $! >"$pidfile"

    # Ready once it has written its summary and the discovery document answers over verified TLS.
    for _ in $(seq 1 120); do
        if ! running; then echo "Entra stand-in exited during start-up; log $log:" >&2; tail -n 40 "$log" >&2; exit 1; fi
        if [[ -f $info ]]; then
            # shellcheck disable=SC1090
            source "$info"
            if curl -fsS -o /dev/null "$ENTRA_AUTHORITY/.well-known/openid-configuration" 2>/dev/null; then report; return 0; fi
        fi
        sleep 0.5
    done
    echo "Entra stand-in did not answer within 60 s; last curl attempt:" >&2
    [[ -f $info ]] && curl -sS -o /dev/null "$ENTRA_AUTHORITY/.well-known/openid-configuration" >&2 || true
    tail -n 40 "$log" >&2
    exit 1
}

case "${1:-start}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac
