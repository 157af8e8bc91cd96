#!/usr/bin/env bash
# Starts the stand-in server and the example on scene 0, logs in, and prints what the main menu shows:
#   ./start.sh EMAIL PASSWORD PASSCODE      (PORT sets the server's port, 3000 by default)
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-3000}
[ -d stubs/server/node_modules ] || npm ci --prefix stubs/server --no-audit --no-fund >/dev/null
node stubs/server/server.js "$port" >/dev/null &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
STUB_SERVER="http://127.0.0.1:$port" dotnet run --project example -- "$@"
