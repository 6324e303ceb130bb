#!/usr/bin/env bash
# Builds and starts the webservice at http://localhost:8080/About/PELLERELWebService.asmx with PostgreSQL and
# the stand-ins of stubs/, until Ctrl-C. './run.sh test' runs the tests against it instead, and exits with their code.
set -e
cd "$(dirname "$0")"
mkdir -p obj
dotnet build tests
dotnet build stubs

service postgresql status >/dev/null || { service postgresql start; pg=started; }
sql() { runuser -u postgres -- psql -tAc "$1"; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'fide'")" = 1 ] || sql "CREATE ROLE fide LOGIN PASSWORD 'fide'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'fide'")" = 1 ] || sql "CREATE DATABASE fide OWNER fide"
PGPASSWORD=fide psql -q -h localhost -U fide -d fide -v ON_ERROR_STOP=1 -c "SET client_min_messages = warning" -f db/schema.sql

trap 'kill $(jobs -p) 2>/dev/null; nginx -p "$PWD/" -c nginx.conf -s stop; [ "$pg" != started ] || service postgresql stop' EXIT
dotnet stubs/bin/Debug/net10.0/Stubs.dll > obj/stubs.log 2>&1 &
fastcgi-mono-server4 /applications=/:"$PWD"/src/PELLERELWebService /socket=tcp:127.0.0.1:9000 > obj/fastcgi.log 2>&1 &
nginx -p "$PWD/" -c nginx.conf
wsdl=http://localhost:8080/About/PELLERELWebService.asmx?WSDL
for i in $(seq 60); do curl -sf -o /dev/null "$wsdl" && break; sleep 1; done
curl -sf -o /dev/null "$wsdl" || { echo "The service does not answer at $wsdl: see obj/*.log" >&2; exit 1; }

if [ "$1" = test ]; then
    dotnet test tests --no-build
else
    echo "Serving $wsdl; Ctrl-C stops it."
    wait
fi
