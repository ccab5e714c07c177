#!/bin/sh
# Starts the physician directory web site on this machine: builds the solution, starts the SQL Server
# stand-in with db/schema.sql, then fastcgi-mono-server4 behind nginx, all on 127.0.0.1.
# Needs mono-complete, mono-fastcgi-server4, nginx-light and python3-aiosmtpd (Debian), whose SMTP server
# writes the site's mail under run/mail/new, and the file-handling stand-in, which serves the pictures of
# run/images. Ports: SQL_PORT, WEB_PORT, FCGI_PORT, SMTP_PORT, FILES_PORT.
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN="$ROOT/run"
SQL_PORT=${SQL_PORT:-14330}
WEB_PORT=${WEB_PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
SMTP_PORT=${SMTP_PORT:-2525}
FILES_PORT=${FILES_PORT:-8733}

# a run started before is stopped first
for pid in "$RUN"/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true; done
[ -f "$RUN/nginx/nginx.pid" ] && nginx -c "$RUN/nginx/nginx.conf" -s stop 2>/dev/null || true

dotnet build PhysicianReferral.slnx -nologo -v q
mkdir -p "$RUN/site/bin" "$RUN/data" "$RUN/images" "$RUN/nginx"
cp 002_PhysicianReferral/site/*.aspx 002_PhysicianReferral/site/*.css "$RUN/site/"
cp 002_PhysicianReferral/bin/Debug/net48/*.dll "$RUN/site/bin/"
sed -e "s|SQL_PORT|$SQL_PORT|" -e "s|SMTP_PORT|$SMTP_PORT|" 002_PhysicianReferral/site/web.config > "$RUN/site/web.config"

mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe --port "$SQL_PORT" --data "$RUN/data" --schema db/schema.sql > "$RUN/sqlserver.log" 2>&1 &
echo $! > "$RUN/sqlserver.pid"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:"$SMTP_PORT" -c aiosmtpd.handlers.Mailbox "$RUN/mail" > "$RUN/smtp.log" 2>&1 &
echo $! > "$RUN/smtp.pid"
mono stubs/FileHandling/bin/Debug/net48/FileHandling.exe --port "$FILES_PORT" --folder "$RUN/images" > "$RUN/files.log" 2>&1 &
echo $! > "$RUN/files.pid"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$RUN/site" /socket=tcp:127.0.0.1:"$FCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"

cat > "$RUN/nginx/nginx.conf" <<CONF
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events { }
http {
    access_log $RUN/nginx/access.log;
    client_body_temp_path $RUN/nginx;
    fastcgi_temp_path $RUN/nginx;
    server {
        listen 127.0.0.1:$WEB_PORT;
        root $RUN/site;
        location ~ \.css\$ { }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF
nginx -c "$RUN/nginx/nginx.conf"
echo "Physician directory: http://127.0.0.1:$WEB_PORT/PhysicianSearch.aspx"
