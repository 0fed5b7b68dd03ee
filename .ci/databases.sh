#!/usr/bin/env bash
# Installs and starts MariaDB and PostgreSQL (plus unixODBC and the SQLite ODBC driver) on a
# Debian machine, as root, and creates the database and user the data tests (tests/Data) use on
# 127.0.0.1: database dravonix_test, user dravonix, password dravonix, in each server.
# Safe to run again on the same machine.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mariadb-server postgresql unixodbc libsqliteodbc

service mariadb status >/dev/null 2>&1 || service mariadb start
service postgresql status >/dev/null 2>&1 || service postgresql start

for _ in $(seq 60); do
  mariadb-admin ping --silent >/dev/null 2>&1 && pg_isready -q -h 127.0.0.1 && break
  sleep 1
done

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS dravonix_test;
CREATE USER IF NOT EXISTS 'dravonix'@'127.0.0.1' IDENTIFIED BY 'dravonix';
CREATE USER IF NOT EXISTS 'dravonix'@'localhost' IDENTIFIED BY 'dravonix';
GRANT ALL ON dravonix_test.* TO 'dravonix'@'127.0.0.1';
GRANT ALL ON dravonix_test.* TO 'dravonix'@'localhost';
SQL

pg() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAc "$1"; }
[ "$(pg "SELECT 1 FROM pg_roles WHERE rolname = 'dravonix'")" = 1 ] \
  || pg "CREATE ROLE dravonix LOGIN PASSWORD 'dravonix'"
[ "$(pg "SELECT 1 FROM pg_database WHERE datname = 'dravonix_test'")" = 1 ] \
  || pg "CREATE DATABASE dravonix_test OWNER dravonix"
