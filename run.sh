#!/usr/bin/env bash
# bash run.sh test    installs what a new machine lacks, builds, and runs the tests
# bash run.sh logservice    runs the log service stand-in in the foreground
# bash run.sh start   starts RabbitMQ and the log service stand-in (output in /tmp/logservice.log)
#                     if they are not running, then the service in the foreground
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

broker() {
    rabbitmqctl status >/dev/null 2>&1 && return
    rabbitmq-server -detached
    # await_startup fails at once while the node is not up yet
    for _ in $(seq 60); do rabbitmqctl await_startup >/dev/null 2>&1 && return; sleep 2; done
    echo "RabbitMQ did not start" >&2
    return 1
}

case "${1:-}" in
    test)
        install
        broker
        dotnet build BackEnd.slnx
        dotnet test tests/Tests.csproj --no-build
        ;;
    start)
        broker
        cp stubs/RequestRunner/bin/Debug/net48/RequestRunner.exe NetConnectors/bin/Debug/net48/
        pgrep -f LogService.exe >/dev/null || { mono stubs/LogService/bin/Debug/net48/LogService.exe >>/tmp/logservice.log 2>&1 & }
        export MONO_EVENTLOG_TYPE=local:/tmp/netconnectors-eventlog
        exec mono-service --no-daemon -l:/tmp/netconnectors.lock -d:NetConnectors/bin/Debug/net48 NetConnectors.exe
        ;;
    logservice)
        exec mono stubs/LogService/bin/Debug/net48/LogService.exe "${@:2}"
        ;;
    *)
        echo "usage: bash run.sh test|start|logservice" >&2
        exit 2
        ;;
esac
