#!/usr/bin/env bash
# Starts the Azure stand-in (azure_standin.py beside this file) in the background, makes Mono trust
# its CA for this run only, and prints the environment that the program's process needs.
# usage: stubs/azure/start.sh STATE_JSON [PORT]   (run folder: $AZURE_STANDIN_RUN, default .run/azure)
set -euo pipefail
state=$(realpath "$1")
port=${2:-18080}
run=$(realpath -m "${AZURE_STANDIN_RUN:-.run/azure}")
mkdir -p "$run"
[ -f "$run/pid" ] && kill "$(cat "$run/pid")" 2>/dev/null || true
python3 "$(dirname "$0")/azure_standin.py" "$state" "$run" "$port" > "$run/standin.log" 2>&1 &
echo $! > "$run/pid"
for _ in $(seq 100); do grep -q listening "$run/standin.log" && break; sleep 0.1; done
grep -q listening "$run/standin.log" || { cat "$run/standin.log" >&2; exit 1; }
XDG_CONFIG_HOME="$run" cert-sync --quiet --user "$run/ca.pem" >/dev/null
echo "export https_proxy=http://127.0.0.1:$port XDG_CONFIG_HOME=$run"
