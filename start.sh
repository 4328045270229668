#!/usr/bin/env bash
# Starts the built launcher under Mono with the player stand-in, passing on its own arguments
# (/delay N, /showdelaywindow, /debug, /nosandbox, /noswipehistory).
# TEMP, the assets folder (%ProgramData%) and the event log go to $DALLARO_SCRATCH.
set -e
root="$(cd "$(dirname "$0")" && pwd)"
scratch="${DALLARO_SCRATCH:-/tmp/dallaro}"
mkdir -p "$scratch/temp" "$scratch/eventlog"
export TEMP="$scratch/temp" TMPDIR="$scratch/temp" ProgramData="$scratch" MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$scratch/eventlog"
cd /
exec mono "$root/src/bin/Debug/net48/DallaRo.exe" "$@"
