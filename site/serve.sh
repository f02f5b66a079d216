#!/usr/bin/env bash
# Builds the solution's parts, copies the assemblies into site/Bin and serves site/ through nginx in front of
# fastcgi-mono-server4, both on 127.0.0.1 (FastCGI on port+1000), after the SQL Server stand-in (stubs/SqlServer) on the
# port of web.config's connection string, its databases in the run folder's sql/. Usage: bash site/serve.sh [port]
# (default 8080); stop: bash site/serve.sh stop
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
site="$root/site"
run="${TMPDIR:-/tmp}/nordenex-site"
port="${1:-8080}"
stop() {
	[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
	[ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
	[ -f "$run/sql.pid" ] && kill "$(cat "$run/sql.pid")" 2>/dev/null || true
	rm -f "$run/nginx.pid" "$run/fastcgi.pid" "$run/sql.pid"
}
if [ "$port" = stop ]; then stop; exit 0; fi
fcgi=$((port + 1000))
stop
mkdir -p "$run" "$site/Bin" "$site/App_Data"
for proj in $(cd "$root" && dotnet sln list | grep "^0"); do
	NX_OBJ="$run/build" dotnet build "$root/$proj" -nologo -v q
done
for dll in "$run"/build/*/bin/Debug/*.dll "$run"/build/*/bin/Debug/*.dll.config; do cp -f "$dll" "$site/Bin/"; done
NX_OBJ="$run/build" dotnet build "$root/stubs/SqlServer/SqlServer.csproj" -nologo -v q
sqlport="$(sed -n 's/.*connectionString="Data Source=127\.0\.0\.1,\([0-9]*\);.*/\1/p' "$site/web.config")"
mkdir -p "$run/sql"
nohup mono "$run/build/SqlServer/bin/Debug/SqlServerStandIn.exe" "$sqlport" "$run/sql" > "$run/sql.out" 2>&1 &
echo $! > "$run/sql.pid"
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
	access_log $run/nginx-access.log;
	client_body_temp_path $run/body;
	fastcgi_temp_path $run/fastcgi;
	proxy_temp_path $run/proxy;
	uwsgi_temp_path $run/uwsgi;
	scgi_temp_path $run/scgi;
	server {
		listen 127.0.0.1:$port;
		root $site;
		location / {
			fastcgi_pass 127.0.0.1:$fcgi;
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
		}
	}
}
CONF
nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi \
	/logfile="$run/fastcgi.log" > "$run/fastcgi.out" 2>&1 &
echo $! > "$run/fastcgi.pid"
sleep 2
nginx -c "$run/nginx.conf"
echo "serving $site on http://127.0.0.1:$port/"
