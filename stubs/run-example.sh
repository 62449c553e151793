#!/usr/bin/env bash
# Runs the example against the stand-ins: starts the replacement server on localhost, puts the
# schtasks and updater stand-ins where the library looks for them, runs the example, stops the
# server, and shows what the stand-ins recorded.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${1:-8443}"
bash "$root/stubs/server/make-cert.sh"
dotnet build "$root/Backend.sln" -v q -nologo >/dev/null
work="$(mktemp -d)"
bin="$root/examples/Example/bin/Debug/net48"
export TALNENIA_STUB_LOG="$work/stub-calls.log"
export PATH="$root/stubs/bin:$PATH"
cp "$root/stubs/bin/ActiveSync.exe" "$bin/"
mono "$root/stubs/server/bin/Debug/net48/ReplacementServer.exe" "$port" "$root/stubs/server/cert/localhost.pfx" "$work" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
(cd "$work" && mono "$bin/Example.exe" "$port")
echo "--- recorded by the schtasks and updater stand-ins:"
cat "$TALNENIA_STUB_LOG" 2>/dev/null || echo "(nothing)"
echo "--- bug reports received by the replacement server:"
cat "$work/bugreports.txt" 2>/dev/null || echo "(none)"
