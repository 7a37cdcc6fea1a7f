#!/usr/bin/env bash
# Starts the Dropbox and SQL Server stand-ins, runs the example host against them, then stops them.
set -euo pipefail
cd "$(dirname "$0")/.."
DROPBOX_PORT=${DROPBOX_PORT:-8765}
SQL_PORT=14330   # the port the sample profile and dbinfo.dat name
work=$(mktemp -d)
cp -r example/SampleDropbox "$work/team"
# The tag template is put there before the run: creating one goes through the licence check.
fields=""
for i in 1 2 3 4; do fields="$fields${fields:+, }{\"name\": \"SysazoTag$i\", \"description\": \"\", \"type\": \"string\"}"; done
echo "{\"templates\": {\"ptid:sample\": {\"name\": \"LAS_Tags\", \"description\": \"\", \"fields\": [$fields]}}}" > "$work/team.state.json"

python3 stubs/dropbox_server.py --port "$DROPBOX_PORT" --root "$work/team" --token sample-token --page-size 2 2> "$work/dropbox.log" >&2 &
dropbox=$!
python3 stubs/sqlserver_stub.py --port "$SQL_PORT" --data "$work/sql" --user sa --password Sample-Pass1 2> "$work/sql.log" >&2 &
sql=$!
trap 'kill $dropbox $sql 2>/dev/null || true; rm -rf "$work"' EXIT
for port in "$DROPBOX_PORT" "$SQL_PORT"; do
  for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

dotnet build example -nologo -v q > "$work/build.log" || { cat "$work/build.log"; exit 1; }
DROPBOX_API_URL="http://127.0.0.1:$DROPBOX_PORT" MONO_IOMAP=all mono example/bin/Debug/net48/Example.exe
echo "Tables in the SQL Server stand-in's DDCDropBoxSample database:"
python3 -c "import sqlite3, sys; print(', '.join(r[0] for r in sqlite3.connect(sys.argv[1]).execute(\"SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'\")))" "$work/sql/DDCDropBoxSample.db"
