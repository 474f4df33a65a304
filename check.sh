#!/usr/bin/env bash
# Builds the solution and runs all tests on real SQLite and a local PostgreSQL server, installed and
# started here when missing. Tests read SUBSTANTIVE_POSTGRES, which defaults to that server.
set -euo pipefail
cd "$(dirname "$0")"

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main
if ! pg_isready -q; then
  # A pid file left by a server that is gone may name a live process; drop it so the start goes ahead.
  rm -f "/var/lib/postgresql/$version/main/postmaster.pid" "/var/run/postgresql/$version-main.pid"
  pg_ctlcluster "$version" main start
fi
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""

dotnet test Substantive.Extensions.EntityFrameworkCore.slnx
