#!/bin/sh
# Builds Web and serves it on 127.0.0.1:8080, nginx in front of fastcgi-mono-server4, until stopped.
set -e
cd "$(dirname "$0")"
dotnet build Web.csproj
nginx -c "$PWD/nginx.conf" &
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000
