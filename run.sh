#!/usr/bin/env bash
# bash run.sh test    installs what a new machine lacks, builds, and runs the tests
# bash run.sh logservice    runs the log service stand-in in the foreground
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:$HOME/.dotnet/tools"

install() {
    if ! command -v mono >/dev/null || ! command -v rabbitmq-server >/dev/null || ! command -v amqp-publish >/dev/null; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete rabbitmq-server amqp-tools >/dev/null
    fi
    command -v pwsh >/dev/null || dotnet tool install --global PowerShell --version 7.6.10
}

case "${1:-}" in
    test)
        install
        dotnet build BackEnd.slnx
        dotnet test tests/Tests.csproj --no-build
        ;;
    logservice)
        exec mono stubs/LogService/bin/Debug/net48/LogService.exe "${@:2}"
        ;;
    *)
        echo "usage: bash run.sh test|logservice" >&2
        exit 2
        ;;
esac
