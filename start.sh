#!/usr/bin/env bash
# Builds the module and serves site/ through it: fastcgi-mono-server4 (Mono's ASP.NET, in place
# of IIS) behind nginx, both on 127.0.0.1. Settings from outside: PORT (8080), INSTALL_DIR (the
# folder that holds conf/, this one), SITE_DIR (site/). Run-time files go to INSTALL_DIR/run.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
INSTALL_DIR=$(cd "${INSTALL_DIR:-$root}" && pwd)
SITE_DIR=$(cd "${SITE_DIR:-$root/site}" && pwd)
run=$INSTALL_DIR/run
mkdir -p "$run/eventlog" "$run/nginx"

dotnet build -nologo -v q "$root/src/OpenTokenModule/OpenTokenModule.csproj" -o "$SITE_DIR/bin"
gcc -shared -fPIC -o "$run/libkernel32.so" "$root/stubs/kernel32/kernel32.c"

# The registry key that ModuleConfiguration reads InstallPath from.
key="$run/registry/LocalMachine/software/eldavex corporation/isapi configuration"
mkdir -p "$key"
printf '<values>\n<value name="InstallPath" type="string">%s</value>\n</values>\n' "$INSTALL_DIR" > "$key/values.xml"

cat > "$run/nginx.conf" <<EOF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/nginx;
    fastcgi_temp_path $run/nginx;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE_DIR;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$((PORT + 10000));
        }
    }
}
EOF

trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" MONO_EVENTLOG_TYPE="local:$run/eventlog" \
LD_PRELOAD="$run/libkernel32.so" fastcgi-mono-server4 /applications=/:"$SITE_DIR" \
    /socket=tcp:127.0.0.1:$((PORT + 10000)) &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" &
echo "Serving $SITE_DIR on http://127.0.0.1:$PORT/"
wait
