#!/bin/bash
# Builds the program, the serial stand-in and the tests, loads the schema into a fresh database
# (DATASERVER_DB, default dataserver) of the MariaDB server on this machine, and runs the tests
# (each run of the program gets an Xvfb display of its own).
set -eo pipefail
cd "$(dirname "$0")/.."
DB="${DATASERVER_DB:-dataserver}"
gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
mariadb -e "CREATE USER IF NOT EXISTS 'dataserver'@'127.0.0.1' IDENTIFIED BY 'dataserver';
  CREATE USER IF NOT EXISTS 'dataserver'@'localhost' IDENTIFIED BY 'dataserver';
  GRANT ALL ON *.* TO 'dataserver'@'127.0.0.1'; GRANT ALL ON *.* TO 'dataserver'@'localhost'; FLUSH PRIVILEGES;"
# A run whose test host Mono brings down (the run aborts with no test failed) is made once more.
log=$(mktemp)
for attempt in 1 2; do
  mariadb -e "DROP DATABASE IF EXISTS \`$DB\`; CREATE DATABASE \`$DB\`;"
  for f in db/schema.sql $(ls db/*.sql | grep -v "^db/schema.sql$"); do mariadb "$DB" < "$f"; done
  if dotnet test tests "$@" 2>&1 | tee "$log"; then exit 0; fi
  grep -q "Test Run Aborted" "$log" && ! grep -q "\[FAIL\]" "$log" || exit 1
done
exit 1
