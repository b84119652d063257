#!/bin/bash
# Starts the local PostgreSQL and gives the role the password that src/App.config names.
pg_ctlcluster 15 main start 2>/dev/null || service postgresql start || true
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null
