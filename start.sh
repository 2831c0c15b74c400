#!/usr/bin/env bash
# Starts ValleBex on this machine with all it needs: MariaDB with the schema (scripts/mariadb.sh), the
# stand-in rows of stubs/seed, the SQLite file made from its schema, the test certificates and the
# stand-ins of stubs/ on 127.0.0.1:5090. The service runs in the foreground from the folder run/.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
bash "$root/scripts/mariadb.sh"
for f in "$root"/stubs/seed/*.sql; do [ -e "$f" ] && mysql -h127.0.0.1 -uvallebex -pvallebex vallebex < "$f"; done
dotnet build "$root/ValleBex.sln" -v q -nologo
bin="$root/src/ValleBex/bin/Debug/net10.0"
mkdir -p "$root/run"
cp "$root/src/ValleBex/appsettings.json" "$root/run/"
db=$(python3 -c "import json;print(json.load(open('$root/run/appsettings.json'))['SqliteDBPath'])")RALDALINPassValidateDB.db
cd "$root/run"
mkdir -p "$(dirname "$db")"
python3 -c "import sqlite3,sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())" "$db" "$root/src/ValleBex/Database/sqlite.sql"
bash "$root/stubs/make-certs.sh" "$bin" "$(python3 -c "import json;print(json.load(open('appsettings.json'))['PrivatekeyPwd'])")"
mkdir -p obtero && cp "$bin/obtero/api.example.pfx" obtero/ # ApiCertificatePath is read from the working directory
dotnet "$root/stubs/StandIns/bin/Debug/net10.0/StandIns.dll" 5090 &
trap 'kill $! 2>/dev/null' EXIT
dotnet "$bin/ValleBex.dll"
