#!/usr/bin/env bash
# ./run.sh       installs what is missing, builds and serves the shop at http://127.0.0.1:8080/
# ./run.sh test  the same in the background, then runs the tests, stops what it started and exits with their status
set -eu
cd "$(dirname "$0")"
packages="mono-complete mono-fastcgi-server4 nginx postgresql curl"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
cluster=$(ls /etc/postgresql)
pg_ctlcluster "$cluster" main start 2>/dev/null || true
if ! runuser -u postgres -- psql -Atc "SELECT 1 FROM pg_database WHERE datname = 'bookshop'" | grep -q 1; then
    runuser -u postgres -- psql -c "CREATE ROLE bookshop LOGIN PASSWORD 'bookshop'"
    runuser -u postgres -- createdb -O bookshop bookshop
    PGPASSWORD=bookshop psql -h 127.0.0.1 -U bookshop -d bookshop -v ON_ERROR_STOP=1 -f schema.sql
fi
dotnet build src/Proj.csproj -nologo -v q
mkdir -p src/images
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
pids=$!
nginx -p "$PWD/" -c nginx.conf &
pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
if [ "${1:-}" != test ]; then
    wait
    exit
fi
for i in $(seq 120); do
    curl -sfo /dev/null http://127.0.0.1:8080/ && break
    sleep 1
done
dotnet test tests
