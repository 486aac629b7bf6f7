#!/usr/bin/env bash
# Builds the projects and runs the tests through pcscd and vpcd's virtual reader, each test with a
# stand-in card of its own: installs pcscd and vsmartcard-vpcd where they are missing, starts
# pcscd, runs the tests and stops pcscd again. Run it as root.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v pcscd > /dev/null || [ ! -e /usr/lib/pcsc/drivers/serial/libifdvpcd.so ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y pcscd vsmartcard-vpcd
fi

dotnet build
pcscd -f &
pcscd_pid=$!
trap 'kill "$pcscd_pid" 2> /dev/null || true' EXIT
dotnet test --no-build
