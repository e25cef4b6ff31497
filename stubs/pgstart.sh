#!/usr/bin/env bash
# Starts a throwaway PostgreSQL cluster on 127.0.0.1:55432 for the DI API stand-in, with the user
# sapdi (password sapdi) and the company database ALVAVIO made from owor.sql, as src/appsettings.json
# names them. Does nothing when it already runs. The cluster lives in $ALVAVIO_PGDATA (/tmp/alvavio-pg).
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${ALVAVIO_PGDATA:-/tmp/alvavio-pg}
export PATH="/usr/lib/postgresql/15/bin:$PATH" PGHOST=127.0.0.1 PGPORT=55432 PGUSER=sapdi PGPASSWORD=sapdi
as_owner() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

pg_isready -q && exit 0
rm -rf "$data"
mkdir -p "$data"
[ "$(id -u)" = 0 ] && chown postgres "$data"
echo "$PGPASSWORD" > "$data/pw"
chmod 644 "$data/pw"
as_owner initdb -D "$data/db" -U sapdi --pwfile="$data/pw" --auth=scram-sha-256 > /dev/null
as_owner pg_ctl -D "$data/db" -l "$data/log" -w -s -o "-h 127.0.0.1 -p $PGPORT -k $data" start
createdb ALVAVIO
psql -q -d ALVAVIO -f "$here/owor.sql"
