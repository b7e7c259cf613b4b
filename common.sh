# Steps shared by ./test.sh and ./run.sh: Mono, the build, and the web services' stand-in.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")"

# The whole of mono-complete: the net48 test host needs more than mono-runtime.
install_mono()
{
    if ! command -v mono > /dev/null; then
        apt-get update
        apt-get install -y mono-complete
    fi
}

build()
{
    dotnet build Wox.Plugin.Weather.slnx -nologo -v quiet
}

# Starts stubs/WebServices as an HTTP proxy on 127.0.0.1, trusts its certificate for Mono and
# sets PROXY to its address. Runs after the build, so that NuGet never goes through it.
start_web_services()
{
    local port=${WEB_SERVICES_PORT:-18080}
    local dir
    dir=$(mktemp -d)
    dotnet stubs/WebServices/bin/Debug/net10.0/WebServices.dll "$port" "$dir/cert.pem" > "$dir/log" 2>&1 &
    WEB_SERVICES_PID=$!
    trap 'kill "$WEB_SERVICES_PID" 2> /dev/null || true' EXIT
    for _ in $(seq 150); do
        [ -f "$dir/cert.pem" ] && break
        kill -0 "$WEB_SERVICES_PID" 2> /dev/null || break
        sleep 0.2
    done
    if [ ! -f "$dir/cert.pem" ]; then
        echo "The web services' stand-in did not start:" >&2
        cat "$dir/log" >&2
        return 1
    fi
    cert-sync --user "$dir/cert.pem" > /dev/null
    PROXY=http://127.0.0.1:$port
}
