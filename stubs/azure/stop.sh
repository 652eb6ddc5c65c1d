#!/usr/bin/env bash
# Stops the Azure stand-in started by start.sh.
run=${AZURE_STANDIN_RUN:-.run/azure}
[ -f "$run/pid" ] && kill "$(cat "$run/pid")" 2>/dev/null; rm -f "$run/pid"
