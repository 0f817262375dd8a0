#!/usr/bin/env bash
# Builds the service and the stand-in server, then runs each job of the service under mono-service.
cd "$(dirname "$0")/.."
dotnet build -nologo -v q -o out stubs && dotnet build -nologo -v q -o out/service/bin src || exit 1
export MONO_EVENTLOG_TYPE=local:$PWD/out/eventlog
exe="out/Evrador Secure Servidor.exe"
passed=0 failed=0
check() { if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
service() { mono-service --no-daemon -d:out/service/bin -l:$PWD/out/service.lock EvradorSecureService.exe >out/log 2>&1; }
start() { rm -rf out/eventlog; service & svc=$!; poll lines 1; }
lines() { [ "$(grep -c pid= out/log)" -ge "$1" ]; }
poll() { for i in $(seq 50); do "$@" && return; sleep 0.2; done; false; }
last() { grep pid= out/log | tail -1 | sed 's/pid=\([0-9]*\).*/\1/'; }

started() { grep -q 'args=--evrador-service EVRADOR_WINDOWS_SERVICE=1$' out/log && [ "$(readlink /proc/$(last)/cwd)" = "$PWD/out" ]; }
restarts() { for n in 2 3; do kill $(last); sleep 4; lines $n && return 1; poll lines $n || return 1; done; }
stops() { pid=$(last); kill $(cat out/service.lock); wait $svc; sleep 6; ! kill -0 $pid 2>/dev/null && ! lines 4; }
fails() { mv "$exe" out/gone.exe; kill $(last); sleep 6; mv out/gone.exe "$exe"; grep -rq 'FileNotFoundException: Executável do Evrador não encontrado' out/eventlog/Application && sleep 6 && ! lines 2 && kill -0 $svc; }
missing() { mv "$exe" out/gone.exe; service; local rc=$?; mv out/gone.exe "$exe"; [ $rc = 1 ]; }

start
check "start" started
check "restart after 5 s" restarts
check "stop" stops
start
check "failed restart" fails
kill $(cat out/service.lock); wait $svc
check "start with the server missing" missing
echo "$passed passed, $failed failed"
[ $failed = 0 ]
