#!/usr/bin/env bash
# Starts the stand-ins that the program and its tests use, all on 127.0.0.1, installing what is
# missing: Azurite for blob storage (:10000), PostgreSQL 15 with the databases nasajon and questor
# (:5432), Firebird 3 with questor.fdb (:3050) and the platform's API (stubs/Platform, :5080).
# The sample databases are loaded anew on each run; running it twice is harmless.
set -euo pipefail
cd "$(dirname "$0")"
STUBS=$PWD
RUN=/tmp/branonor-stubs
mkdir -p "$RUN"

up() { (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() {
  for _ in $(seq 1 240); do up "$1" && return 0; sleep 0.5; done
  echo "nothing answers on 127.0.0.1:$1" >&2; return 1
}
apt_install() {
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -q "$@" >/dev/null 2>&1 || { apt-get update -q >/dev/null; apt-get install -y -q "$@" >/dev/null; }
}

# Blob storage: Azurite, from npm, into an ignored folder.
if ! up 10000; then
  [ -x .run/azurite/node_modules/.bin/azurite-blob ] || npm install --prefix .run/azurite azurite@3.37.0 --no-audit --no-fund --silent
  nohup .run/azurite/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$RUN/azurite" \
    --skipApiVersionCheck --silent < /dev/null > "$RUN/azurite.log" 2>&1 &
  wait_port 10000
fi

# PostgreSQL, with the Nasajon and Questor samples.
PG=/usr/lib/postgresql/15/bin
[ -x $PG/initdb ] || apt_install postgresql-15
if ! up 5432; then
  if [ ! -f "$RUN/pg/PG_VERSION" ]; then
    install -d -o postgres -g postgres "$RUN/pg"
    su postgres -c "$PG/initdb -D $RUN/pg -A trust -U postgres" >/dev/null
  fi
  su postgres -c "$PG/pg_ctl -D $RUN/pg -l $RUN/pg/server.log -o '-h 127.0.0.1 -p 5432 -k /tmp' start" >/dev/null
  wait_port 5432
fi
for db in nasajon questor; do
  PGOPTIONS="-c client_min_messages=warning" psql -q -h 127.0.0.1 -U postgres -c "DROP DATABASE IF EXISTS $db WITH (FORCE)" -c "CREATE DATABASE $db" >/dev/null
  psql -q -h 127.0.0.1 -U postgres -d $db -v ON_ERROR_STOP=1 -f "$db.sql" >/dev/null 2>&1
done

# Firebird 3, with the Questor sample in a database file that the firebird user owns.
command -v isql-fb >/dev/null || apt_install firebird3.0-server firebird3.0-utils
if ! up 3050; then
  install -d -o firebird -g firebird /run/firebird3.0
  su firebird -s /bin/sh -c "/usr/sbin/fbguard -daemon -forever" < /dev/null > /dev/null 2>&1
  wait_port 3050
fi
FDB=/var/lib/firebird/3.0/data/questor.fdb
rm -f $FDB
( . /etc/firebird/3.0/SYSDBA.password
  printf "CREATE DATABASE '127.0.0.1:%s' USER '%s' PASSWORD '%s';\nCREATE OR ALTER USER QUESTOR PASSWORD 'questor';\nCOMMIT;\nINPUT '%s';\n" \
    $FDB "$ISC_USER" "$ISC_PASSWORD" "$STUBS/questor.sql" | isql-fb -q -b )

# The platform's API.
if ! up 5080; then
  dotnet build Platform -c Release -v q -nologo >/dev/null
  (cd Platform && exec dotnet bin/Release/net10.0/Platform.dll) < /dev/null > "$RUN/platform.log" 2>&1 &
  wait_port 5080
fi
echo "stand-ins ready"
