#!/usr/bin/env bash
# Starts pcscd with the stand-in for a Gemalto card with the GEMSAFE applet in vpcd's virtual
# reader "Virtual PCD 00 00", which is no real card:
#   bash stubs/start.sh [USER_PIN [ADMIN_PIN [SERIAL]]]   (by default 1234 12345678 0102030405060708)
# Installs pcscd and vsmartcard-vpcd where they are missing. Ctrl+C takes the card out and stops
# pcscd. Run it as root.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v pcscd > /dev/null || [ ! -e /usr/lib/pcsc/drivers/serial/libifdvpcd.so ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y pcscd vsmartcard-vpcd
fi

pcscd -f &
pcscd_pid=$!
trap 'kill "$pcscd_pid" 2> /dev/null || true' EXIT
dotnet run --project stubs/VirtualCard -- "$@"
