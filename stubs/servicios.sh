#!/bin/bash
# Starts the stand-ins for the servers the program talks to, each only if it is not up yet:
# PostgreSQL, the SQL Server stand-in (stubs/sqlserver) on 127.0.0.1:1433, and the mail stand-in
# (Debian's python3-aiosmtpd) on 127.0.0.1:25, which writes each mail it gets into stubs/buzon.
set -e
RAIZ="$(cd "$(dirname "$0")/.." && pwd)"

puerto_abierto() {
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

esperar_puerto() {
    for i in $(seq 1 120); do
        if puerto_abierto "$1"; then return 0; fi
        sleep 0.5
    done
    echo "Port $1 did not answer; see $2" >&2
    exit 1
}

if ! puerto_abierto 5432; then
    pg_ctlcluster $(pg_lsclusters -h | awk 'NR == 1 { print $1, $2 }') start
    esperar_puerto 5432 /var/log/postgresql
fi
if ! runuser -u postgres -- psql -qtAc "SELECT 1 FROM pg_roles WHERE rolname = 'siae'" | grep -q 1; then
    runuser -u postgres -- psql -qc "CREATE ROLE siae LOGIN CREATEDB PASSWORD 'siae'"
fi

if ! puerto_abierto 1433; then
    dotnet build -nologo -v q -c Release "$RAIZ/stubs/sqlserver" -o "$RAIZ/stubs/sqlserver/bin/out" >/dev/null
    nohup dotnet "$RAIZ/stubs/sqlserver/bin/out/SqlServerStandIn.dll" "$RAIZ" >/tmp/sqlserver-standin.log 2>&1 &
    esperar_puerto 1433 /tmp/sqlserver-standin.log
fi

if ! grep -q "correo.escuela.example" /etc/hosts; then
    echo "127.0.0.1 correo.escuela.example" >>/etc/hosts
fi
if ! puerto_abierto 25; then
    mkdir -p "$RAIZ/stubs/buzon/tmp" "$RAIZ/stubs/buzon/new" "$RAIZ/stubs/buzon/cur"
    nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$RAIZ/stubs/buzon" >/tmp/correo-standin.log 2>&1 &
    esperar_puerto 25 /tmp/correo-standin.log
fi
