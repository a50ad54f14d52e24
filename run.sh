#!/usr/bin/env bash
# Builds MultiFormatConverter and starts it under Mono, passing the arguments through:
#   ./run.sh                          the main window
#   ./run.sh --cli -i IN [-o OUT] [-t TEMPLATE|EXT]   the headless batch
#   ./run.sh FILE                     the interactive console mode
#   ./run.sh --test                   builds and runs the tests instead
set -e
root="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
case "$(uname -m)" in aarch64|arm64) arch=arm64 ;; *) arch=x64 ;; esac

# The Magick.NET preload shim (stubs/magick_preload.c) and the stand-ins first on PATH.
host_env() {
    export MAGICK_NATIVE_LIBRARY="$1/libMagick.Native-Q8-$arch.dll.so"
    export LD_PRELOAD="$1/libmagick_preload.so"
    export PATH="$root/stubs:$PATH" LD_LIBRARY_PATH="$1${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
}
# Mono needs an X display even for --cli.
with_display() {
    if [ -n "$DISPLAY" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x1024x24" "$@"; fi
}

if [ "$1" = "--test" ]; then
    dotnet build "$root/tests" -v q -nologo -clp:ErrorsOnly >&2
    host_env "$root/tests/bin/Debug/net48"
    with_display dotnet test "$root/tests" --no-build "${@:2}"
    exit
fi

dotnet build "$root/src" -v q -nologo -clp:ErrorsOnly >&2
host_env "$root/src/bin/Debug/net48"
with_display mono "$root/src/bin/Debug/net48/MultiFormatConverter.exe" "$@"
