#!/usr/bin/env bash
# Stand-in for the ERP's SQL Anywhere database server: stops the MariaDB that stubs/db/start-db.sh started.
exec mariadb-admin --no-defaults -uroot --socket="${GARRERA_DB_DIR:-/tmp/garrera-mariadb}/mariadb.sock" shutdown
