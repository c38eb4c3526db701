#!/usr/bin/env bash
# Builds the program and starts it under its host with every service it needs, all on 127.0.0.1:
# PostgreSQL + the SQL Server stand-in (14330), MariaDB (OA, 3306), the CRM stand-in (8090),
# fastcgi-mono-server4 (9000) running src/Global.asax, and nginx (8080) in front of it.
# Runtime files (data files of the ERP and CRM stand-ins, logs, pids) live in run/.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN=$ROOT/run
mkdir -p "$RUN"
export K3CLOUD_DATA=${K3CLOUD_DATA:-$RUN/k3cloud.json}
export CRM_DATA=${CRM_DATA:-$RUN/crm.json}
[ -f "$K3CLOUD_DATA" ] || echo '{}' > "$K3CLOUD_DATA"
[ -f "$CRM_DATA" ] || echo '{}' > "$CRM_DATA"

stop() { [ -f "$RUN/$1.pid" ] && kill "$(cat "$RUN/$1.pid")" 2>/dev/null || true; rm -f "$RUN/$1.pid"; }
wait_port() { for _ in $(seq 1 120); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.5; done; echo "port $1 did not open"; return 1; }

echo "== build"
dotnet build src/NorvoRo.csproj -nologo -v q
dotnet build stubs/SqlServerStandIn -nologo -v q
dotnet build stubs/CrmStandIn -nologo -v q

for p in nginx fastcgi crm sqlserver; do stop $p; done
[ -f "$RUN/nginx/nginx.pid" ] && nginx -p "$RUN/nginx" -c "$RUN/nginx/nginx.conf" -s stop 2>/dev/null || true

echo "== PostgreSQL"
pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='norvoro'\"" | grep -q 1 ||
  su postgres -c "psql -qc \"CREATE ROLE norvoro LOGIN PASSWORD 'norvoro'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='norvoro'\"" | grep -q 1 ||
  su postgres -c "createdb -O norvoro norvoro"

echo "== SQL Server stand-in"
nohup dotnet stubs/SqlServerStandIn/bin/SqlServerStandIn.dll --port 14330 \
  --pg "Host=127.0.0.1;Port=5432;Username=norvoro;Password=norvoro;Database=norvoro" \
  --schema db/schema.sql --schema stubs/SqlServerStandIn/host-tables.sql > "$RUN/sqlserver.log" 2>&1 &
echo $! > "$RUN/sqlserver.pid"
wait_port 14330

echo "== MariaDB"
service mariadb start >/dev/null 2>&1 || (mysqld_safe > "$RUN/mariadb.log" 2>&1 &)
wait_port 3306
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS ecology DEFAULT CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'norvoro'@'127.0.0.1' IDENTIFIED BY 'norvoro';
CREATE USER IF NOT EXISTS 'norvoro'@'localhost' IDENTIFIED BY 'norvoro';
GRANT ALL ON ecology.* TO 'norvoro'@'127.0.0.1';
GRANT ALL ON ecology.* TO 'norvoro'@'localhost';
SQL
mysql -uroot ecology < stubs/oa-schema.sql

echo "== CRM stand-in"
nohup dotnet stubs/CrmStandIn/bin/CrmStandIn.dll --port 8090 --data "$CRM_DATA" > "$RUN/crm.log" 2>&1 &
echo $! > "$RUN/crm.pid"
wait_port 8090

echo "== fastcgi-mono-server4 + nginx"
export MONO_IOMAP=all
nohup fastcgi-mono-server4 /applications=/:"$ROOT/src/" /socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
mkdir -p "$RUN/nginx/tmp"
cat > "$RUN/nginx/nginx.conf" <<CONF
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events { worker_connections 256; }
http {
  access_log $RUN/nginx/access.log;
  client_body_temp_path $RUN/nginx/tmp/body;
  fastcgi_temp_path $RUN/nginx/tmp/fastcgi;
  proxy_temp_path $RUN/nginx/tmp/proxy;
  uwsgi_temp_path $RUN/nginx/tmp/uwsgi;
  scgi_temp_path $RUN/nginx/tmp/scgi;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src;
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_read_timeout 600;
    }
  }
}
CONF
nginx -p "$RUN/nginx" -c "$RUN/nginx/nginx.conf"
for _ in $(seq 1 120); do
  curl -sf http://127.0.0.1:8080/api/Differential/Test > /dev/null && { echo "== NorvoRo is running on http://127.0.0.1:8080"; exit 0; }
  sleep 1
done
echo "the program did not answer; see $RUN/fastcgi.log"; exit 1
