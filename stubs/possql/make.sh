#!/usr/bin/env bash
# Makes the SQLite file that stands in for the POS's SQL Server (see SqlClient.cs beside this):
# the POS tables of schema.sql, empty. Point the program at it with the POS setting "서버" (pos.server)
# = the file's full path; any user name will do.
# Usage: stubs/possql/make.sh FILE
set -euo pipefail
python3 - "$1" "$(dirname "$0")/schema.sql" <<'PY'
import sqlite3, sys
con = sqlite3.connect(sys.argv[1])
con.executescript(open(sys.argv[2], encoding="utf-8").read())
con.close()
PY
