#!/bin/sh
# Builds QuaviTra's stand-ins for Windows DLLs under Mono on Linux; not Windows.
#   crypt32.c  -> libcrypt32.so  (DllImport "crypt32.dll": CryptProtectData / CryptUnprotectData)
#   kernel32.c -> libkernel32.so (DllImport "kernel32.dll": LocalFree)
#   winmm.c    -> libwinmm.so    (DllImport "winmm.dll":   mciSendString / mciSendStringW)
#
# Usage: stubs/native/build.sh [outdir]     (default: stubs/native/out, git-ignored)
# Idempotent: a library is rebuilt only when its source (or this script) is
# newer. Needs gcc and OpenSSL's headers/libcrypto (Debian: apt-get install libssl-dev).
# Mono finds the libraries when outdir is on LD_LIBRARY_PATH, or when they
# sit next to the .exe that declares the DllImports.
set -eu

here=$(CDPATH= cd -- "$(dirname -- "$0")" && pwd)
out=${1:-"$here/out"}
mkdir -p "$out"
CC=${CC:-gcc}
CFLAGS=${CFLAGS:-"-O2 -Wall -Wextra"}

if ! printf '#include <openssl/evp.h>\n' | "$CC" -E -x c - >/dev/null 2>&1; then
    echo "build.sh: OpenSSL headers not found; install them (Debian: apt-get install libssl-dev)" >&2
    exit 1
fi

build() { # build <name> [libs...]
    name=$1; shift
    src="$here/$name.c"; lib="$out/lib$name.so"
    if [ -f "$lib" ] && [ ! "$src" -nt "$lib" ] && [ ! "$here/build.sh" -nt "$lib" ]; then
        echo "up to date: $lib"
        return 0
    fi
    # shellcheck disable=SC2086
    "$CC" $CFLAGS -shared -fPIC -fvisibility=hidden -o "$lib.tmp" "$src" "$@"
    mv -f "$lib.tmp" "$lib"
    echo "built: $lib"
}

build crypt32 -lcrypto -ldl
build kernel32
build winmm
