#!/usr/bin/env bash
# Starts the program under Mono with the stand-ins it talks to, all on 127.0.0.1 (see README.md):
# the central server (stubs/central, port 8790), the label printer (stubs/labelprinter, CUPS on 8631),
# the Telegram Bot API (stubs/telegram, port 8792, reached as Mono's https proxy) and the microphone
# (stubs/winmm). The ledger lives in DATA (default ~/barojangbu); its setting
# central.base_url is pointed at the central stand-in before the program opens it. Without a display,
# the program runs under Xvfb. Extra arguments go to the program (--label, --receive, ...).
# Usage: stubs/start.sh [program arguments]
#   (DATA=dir PORT=8790 CUPS_PORT=8631 TELEGRAM_PORT=8792 TELEGRAM_TOKEN=... to change them)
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
tg_port=${TELEGRAM_PORT:-8792}; tg_token=${TELEGRAM_TOKEN:-123456789:AAEtesttokentesttoken}
telegram=$(stubs/telegram/run.sh "$data/telegram" "$tg_port" "$tg_token" | sed -n 1p)
trusted=$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -subject_hash -noout -in "$data/telegram/ca.pem").0
mkdir -p "$(dirname "$trusted")"; cp "$data/telegram/ca.pem" "$trusted"
trap 'kill $central ${printer:-} ${telegram:-} 2>/dev/null; rm -f "${trusted:-}"' EXIT
python3 - "$data/barojangbu_cs.db" "http://127.0.0.1:$port" <<'PY'
import sqlite3, sys
db = sqlite3.connect(sys.argv[1])
db.execute("create table if not exists app_settings (key text primary key, value text not null default '', "
           "updated_at text not null default current_timestamp)")
db.execute("insert or replace into app_settings (key, value) values ('central.base_url', ?)", (sys.argv[2],))
db.commit()
PY
export BAROJANGBU_DATA_DIR=$data CUPS_SERVER=127.0.0.1:$cups_port MONO_IOMAP=all
export https_proxy=http://127.0.0.1:$tg_port no_proxy=127.0.0.1,localhost
if [ -n "${DISPLAY:-}" ]; then mono "$out/JalvaTec.exe" "$@"
else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$out/JalvaTec.exe" "$@"; fi
