#!/bin/bash
# Builds the program, the serial stand-in and the tests, loads the schema into a fresh database
# (DATASERVER_DB, default dataserver) of the MariaDB server on this machine, and runs the tests
# (each run of the program gets an Xvfb display of its own).
set -e
cd "$(dirname "$0")/.."
DB="${DATASERVER_DB:-dataserver}"
gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
mariadb -e "DROP DATABASE IF EXISTS \`$DB\`; CREATE DATABASE \`$DB\`;
  CREATE USER IF NOT EXISTS 'dataserver'@'127.0.0.1' IDENTIFIED BY 'dataserver';
  CREATE USER IF NOT EXISTS 'dataserver'@'localhost' IDENTIFIED BY 'dataserver';
  GRANT ALL ON *.* TO 'dataserver'@'127.0.0.1'; GRANT ALL ON *.* TO 'dataserver'@'localhost'; FLUSH PRIVILEGES;"
for f in db/schema.sql $(ls db/*.sql | grep -v "^db/schema.sql$"); do mariadb "$DB" < "$f"; done
dotnet test tests "$@"
