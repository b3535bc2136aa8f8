#!/usr/bin/env bash
# Builds the program and runs its tests; the serial tests run on socat's pseudo-terminals
# with the modem-line stand-in stubs/ptymodem.c preloaded.
set -e
cd "$(dirname "$0")"
if ! command -v socat >/dev/null; then
    apt-get update && apt-get install -y socat
fi
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/ptymodem.so stubs/ptymodem.c -ldl
LD_PRELOAD="$PWD/stubs/bin/ptymodem.so" dotnet test tests/RenteRa.Tests
