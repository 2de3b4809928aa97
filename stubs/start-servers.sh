#!/usr/bin/env bash
# Starts the stand-in of the app's outside servers (stubs/Servers) in the background and waits until it answers.
# Usage (as root): bash stubs/start-servers.sh [PORT]   (PORT defaults to $BOORU_STUBS_PORT or 443)
# Runs setup.sh first, builds into $BOORU_STUBS_BUILD (default /tmp/booru-stubs-build), logs to /tmp/booru-stubs.log,
# writes the process id to /tmp/booru-stubs.pid (stop it with: kill "$(cat /tmp/booru-stubs.pid)").
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-${BOORU_STUBS_PORT:-443}}"
build="${BOORU_STUBS_BUILD:-/tmp/booru-stubs-build}"
answers() { curl -sf -o /dev/null --max-time 3 --resolve "app.example:$port:127.0.0.1" "https://app.example:$port/api/booru-nav/status"; }

bash "$here/setup.sh"
if answers; then
	echo "stand-in servers already answer on port $port"
	exit 0
fi
dotnet build "$here/Servers/Servers.csproj" --artifacts-path "$build" -nologo -v q > /tmp/booru-stubs-build.log 2>&1 \
	|| { cat /tmp/booru-stubs-build.log; exit 1; }
nohup dotnet "$build/bin/Servers/debug/BooruNav.Stubs.Servers.dll" --port "$port" > /tmp/booru-stubs.log 2>&1 &
echo $! > /tmp/booru-stubs.pid
for _ in $(seq 1 60); do
	if answers; then
		echo "stand-in servers answer on https://127.0.0.1:$port (pid $(cat /tmp/booru-stubs.pid))"
		exit 0
	fi
	sleep 1
done
echo "stand-in servers did not answer; log:" >&2
cat /tmp/booru-stubs.log >&2
exit 1
