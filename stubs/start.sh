#!/bin/bash
# Starts the program in the console host against the API server stand-in: makes the certificate,
# starts the stand-in on $TALDENO_API_HOST (https://localhost:5443) unless one answers there
# already (so a restarted program finds its user), then runs the program pointed at it.
# Arguments are the launch arguments, e.g. '{"startCourse":"es_en"}'.
set -eu
cd "$(dirname "$0")/.."
sh stubs/Server/make-cert.sh
export TALDENO_API_HOST="${TALDENO_API_HOST:-https://localhost:5443}"
port="${TALDENO_API_HOST##*:}"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! up; then
    dotnet build stubs/Server/Server.csproj -v q -nologo >/dev/null
    nohup dotnet stubs/Server/bin/Debug/net10.0/Taldeno.Server.dll --urls "$TALDENO_API_HOST" >"${TMPDIR:-/tmp}/taldeno-server.log" 2>&1 &
    for _ in $(seq 60); do up && break; sleep 1; done
fi
dotnet build src/Taldeno.WindowsPhone.csproj -v q -nologo >/dev/null
exec dotnet src/bin/Debug/net10.0/Taldeno.WindowsPhone.dll "$@"
