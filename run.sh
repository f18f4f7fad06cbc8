#!/bin/bash
# ./run.sh [SETTINGFILE]: the worker, typed commands on standard input (the exchange stand-in is started when none answers).
# ./run.sh test: builds, runs the tests against a fresh exchange stand-in and exits with their status.
cd "$(dirname "$0")"
export SSL_CERT_FILE="$PWD/cert.pem" DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
answers() { curl -sk -o /dev/null < /dev/null "https://localhost:8443/fapi/v2/positionRisk"; }
start_exchange() {
	dotnet build stubs/exchange -v q -clp:NoSummary < /dev/null > /dev/null || exit 1
	dotnet stubs/exchange/bin/Debug/net10.0/exchange.dll 8443 > exchange.log 2>&1 &
	exchange=$!
	trap 'kill $exchange; wait $exchange' EXIT
	for i in $(seq 60); do answers && return; sleep 0.5; done
	echo "the exchange stand-in does not answer on port 8443" >&2; exit 1
}
mkdir -p /srv/kafka/data	# the worker's fixed folder for open-interest files
if [ "$1" = test ]; then
	dotnet build tests -v q -clp:NoSummary || exit 1
	if answers; then echo "port 8443 is taken: stop what answers there first" >&2; exit 1; fi
	start_exchange
	dotnet test tests --no-build --blame-hang-timeout 2m
	exit
fi
answers || start_exchange
dotnet build src/worker/go -v q -clp:NoSummary < /dev/null > /dev/null || exit 1
dotnet src/worker/go/bin/Debug/net10.0/go.dll "${1:-src/worker/go/setting.json}"
