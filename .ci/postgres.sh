#!/usr/bin/env bash
# Installs PostgreSQL from Debian's packages when it is missing, starts it on localhost:5432
# and sets the password that EF41CodeOnlyDemo/App.config uses.
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
