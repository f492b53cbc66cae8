#!/usr/bin/env bash
# Stand-in for the shop's database server: the code was written for SQL Server, and this machine
# runs PostgreSQL instead (see README). Installs Debian's postgresql when missing, starts its
# cluster and creates the login role the connection strings in src/appsettings.json name.
# Safe to run again. Run as root.
set -e
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /etc/postgresql | sort -n | tail -1)
if pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" { print $4 }' | grep -q down; then
  # A server killed without a shutdown leaves its socket lock behind; while its PID is still
  # held (unreaped, or reused) the new server takes the lock for a live one and refuses to start.
  rm -f /var/run/postgresql/.s.PGSQL.*.lock
  pg_ctlcluster "$version" main start
fi
for _ in $(seq 1 30); do
  su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1 && break
  sleep 1
done
su postgres -c "psql -qtAc \"select 1 from pg_roles where rolname='shop'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"create role shop login createdb password 'shop'\""
