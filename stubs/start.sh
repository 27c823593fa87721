#!/usr/bin/env bash
# Starts the program under Mono with the stand-ins it talks to, all on 127.0.0.1 (see README.md):
# the central server (stubs/central, port 8790), the label printer (stubs/labelprinter, CUPS on 8631)
# and the microphone (stubs/winmm). The ledger lives in DATA (default ~/barojangbu); its setting
# central.base_url is pointed at the central stand-in before the program opens it. Without a display,
# the program runs under Xvfb. Extra arguments go to the program (--label, --receive, ...).
# Usage: stubs/start.sh [program arguments]      (DATA=dir PORT=8790 CUPS_PORT=8631 to change them)
set -euo pipefail
cd "$(dirname "$0")/.."
data=${DATA:-$HOME/barojangbu}; port=${PORT:-8790}; cups_port=${CUPS_PORT:-8631}
out=src/bin/Release/net48
dotnet build src/JalvaTec.csproj -c Release -nologo -v q
stubs/winmm/build.sh "$out"
mkdir -p "$data/central"
python3 stubs/central/server.py --port "$port" --data "$data/central" & central=$!
trap 'kill $central ${printer:-} 2>/dev/null' EXIT
printer=$(stubs/labelprinter/run.sh "$data/printer" "$cups_port")
python3 - "$data/barojangbu_cs.db" "http://127.0.0.1:$port" <<'PY'
import sqlite3, sys
db = sqlite3.connect(sys.argv[1])
db.execute("create table if not exists app_settings (key text primary key, value text not null default '', "
           "updated_at text not null default current_timestamp)")
db.execute("insert or replace into app_settings (key, value) values ('central.base_url', ?)", (sys.argv[2],))
db.commit()
PY
export BAROJANGBU_DATA_DIR=$data CUPS_SERVER=127.0.0.1:$cups_port MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then mono "$out/JalvaTec.exe" "$@"
else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$out/JalvaTec.exe" "$@"; fi
