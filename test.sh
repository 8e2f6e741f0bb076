#!/usr/bin/env bash
# Builds every project of Security.sln and runs the tests.
# The card tests need pcscd with the vsmartcard-vpcd driver (the virtual readers "Virtual PCD 00 0x").
set -e
cd "$(dirname "$0")"
if [ "$(id -u)" = 0 ] && { ! command -v pcscd >/dev/null || [ ! -e /etc/reader.conf.d/vpcd ]; }; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get install -y pcscd vsmartcard-vpcd || { apt-get update && apt-get install -y pcscd vsmartcard-vpcd; }
fi
if ! pgrep -x pcscd >/dev/null; then
    pcscd
    trap 'pkill -x pcscd' EXIT
    # the vpcd readers are up when pcscd listens for their cards
    for i in $(seq 20); do
        ss -ltn 2>/dev/null | grep -q ':35963 ' && break
        sleep 0.5
    done
fi
dotnet build Security.sln
dotnet test tests/Security.Tests/Security.Tests.csproj --no-build
