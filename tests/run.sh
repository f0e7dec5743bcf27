#!/usr/bin/env bash
# Installs PostgreSQL and MariaDB where missing, starts them with the test user cms (password cms),
# then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v pg_ctlcluster >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql mariadb-server >/dev/null
fi
pg_ctlcluster $(pg_lsclusters -h | awk 'NR==1 {print $1, $2}') start 2>/dev/null || true
runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_roles WHERE rolname='cms'" | grep -q 1 ||
  runuser -u postgres -- psql -qc "CREATE ROLE cms LOGIN PASSWORD 'cms'"
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS cms; CREATE USER IF NOT EXISTS cms@localhost IDENTIFIED BY 'cms';
  GRANT ALL ON cms.* TO cms@localhost"
dotnet test
