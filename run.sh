#!/usr/bin/env bash
# Builds, tests and starts QuaviTra on this machine (Debian, Mono, Xvfb), with the stand-ins in stubs/.
#   ./run.sh test     build everything and run every test
#   ./run.sh start    build and start the program (mono QuaviTra.exe), stand-ins up
# Run as root: it installs missing Debian packages, and stubs/setup.sh edits /etc/hosts and the CA store.
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

packages=(mono-devel libmono-system-windows-forms4.0-cil libgdiplus ca-certificates-mono fonts-wqy-microhei
          xvfb x11-utils chromium openssl libssl-dev gcc curl python3)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
    echo "installing: ${missing[*]}"
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

bash stubs/native/build.sh
bash stubs/setup.sh

# The stand-ins for Windows parts: native DPAPI/MCI libraries, explorer.exe and xdg-open.
export LD_LIBRARY_PATH="$root/stubs/native/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs/bin:$PATH"
export QUAVITRA_MCI_LOG="${QUAVITRA_MCI_LOG:-/var/lib/quavitra-stubs/mci.log}"
export QUAVITRA_OPEN_LOG="${QUAVITRA_OPEN_LOG:-/var/lib/quavitra-stubs/open.log}"
# 上传日志给客服 falls back to a zip on the desktop, which Windows always has and a fresh home here lacks.
mkdir -p "$HOME/Desktop"

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:77
    if ! xdpyinfo -display "$DISPLAY" >/dev/null 2>&1; then
        rm -f /tmp/.X77-lock /tmp/.X11-unix/X77   # left by an Xvfb that was killed
        Xvfb "$DISPLAY" -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 &
        for _ in $(seq 50); do xdpyinfo -display "$DISPLAY" >/dev/null 2>&1 && break; sleep 0.2; done
    fi
fi

case "${1:-}" in
    test)
        dotnet test QuaviTra.slnx
        ;;
    start)
        dotnet build src/QuaviTra/QuaviTra.csproj -c Release -v q -nologo
        # The product opens its web page with the shell; Mono 6.8 hands a URL to xdg-open only through a file named after it.
        stubs/bin/make-url-shim /var/lib/quavitra-stubs/urls https://collector.example
        export PATH="/var/lib/quavitra-stubs/urls:$PATH"
        echo "browser path for 高级设置 → 浏览器路径: $root/stubs/chrome"
        cd src/QuaviTra/bin/Release/net48
        exec mono QuaviTra.exe "${@:2}"
        ;;
    *)
        echo "usage: $0 test | start [-auto]" >&2
        exit 2
        ;;
esac
