#!/bin/bash
# Fenlator on Linux, under Mono with the stand-ins in stubs/ (see README.md).
#   ./run.sh build   builds the stand-ins, the app and the tests
#   ./run.sh test    builds, then runs the tests (needs a display: run it under xvfb-run -a)
#   ./run.sh start   builds, starts the Gemini stand-in and the app (Xvfb when there is no display)
set -e
cd "$(dirname "$0")"
root=$PWD
export LD_LIBRARY_PATH="$root/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$root/stubs/bin"

build() {
    sh stubs/win32/build.sh >/dev/null
    sh stubs/uia/build.sh >/dev/null
    sh stubs/speech/build.sh >/dev/null
    dotnet build tests/Fenlator.Tests -nologo -v q
}

case "$1" in
build) build ;;
test)
    build
    # The tests start the Gemini stand-in on this port themselves.
    export FENLATOR_GEMINI_BASE="http://127.0.0.1:${FENLATOR_TEST_PORT:-18765}/v1beta/models"
    # A fresh foreground app for the desktop stand-in.
    export WIN32_STUB_DIR=$(mktemp -d)
    dotnet test tests/Fenlator.Tests --no-build -nologo
    ;;
start)
    build
    # The app in the foreground, stood in by a folder (stubs/win32/win32stub.c).
    export WIN32_STUB_DIR="${WIN32_STUB_DIR:-/tmp/fenlator-desktop}"
    mkdir -p "$WIN32_STUB_DIR"
    for f in selection pasted keys; do touch "$WIN32_STUB_DIR/$f"; done
    : > "$WIN32_STUB_DIR/keys"   # a new start replays no key pressed in the last run
    [ -s "$WIN32_STUB_DIR/focus" ] || echo edit > "$WIN32_STUB_DIR/focus"
    [ -s "$WIN32_STUB_DIR/process" ] || echo Zalo > "$WIN32_STUB_DIR/process"
    if [ -z "$DISPLAY" ]; then
        Xvfb :99 -screen 0 1366x900x24 >/dev/null 2>&1 &
        export DISPLAY=:99
        sleep 1
    fi
    command -v trayer >/dev/null && { trayer --edge bottom --align right --widthtype pixel --width 120 >/dev/null 2>&1 & }
    port="${FENLATOR_STUB_PORT:-8765}"
    python3 stubs/gemini/server.py --port "$port" --key "${FENLATOR_STUB_KEY:-test-key}" --quiet &
    export FENLATOR_GEMINI_BASE="http://127.0.0.1:$port/v1beta/models"
    trap 'kill $(jobs -p) 2>/dev/null' EXIT
    mono bin/Debug/net48/Fenlator.exe
    ;;
*) echo "usage: ./run.sh build|test|start" >&2; exit 2 ;;
esac
