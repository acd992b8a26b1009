#!/usr/bin/env bash
# Runs a command (the tests, the example) against the stand-ins of stubs/Program.cs, as root:
# points login.windows.net, graph.microsoft.com and manage.office.com at this machine, makes a certificate
# for them trusted through the system store, starts the server, runs the command, stops the server it started.
# Usage: bash stubs/run.sh COMMAND [ARGUMENT...]; exits with the command's status.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
names="login.windows.net graph.microsoft.com manage.office.com"

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update -q && apt-get install -y -q openssl ca-certificates
fi
grep -q "^127.0.0.1 $names\$" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

mkdir -p "$here/cert"
if [ ! -s "$here/cert/stubs.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=WebHook2019 stand-ins" \
    -addext "subjectAltName=DNS:login.windows.net,DNS:graph.microsoft.com,DNS:manage.office.com" \
    -keyout "$here/cert/stubs.key" -out "$here/cert/stubs.crt" 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/webhook2019-stubs.crt
if ! cmp -s "$here/cert/stubs.crt" "$trusted"; then
  cp "$here/cert/stubs.crt" "$trusted"
  update-ca-certificates >/dev/null
fi

dotnet build "$here/Stubs.csproj" -o "$here/bin/out" -nologo -v q -clp:"ErrorsOnly;NoSummary"
dotnet "$here/bin/out/Stubs.dll" "$here/data.json" "$here/cert/stubs.crt" "$here/cert/stubs.key" &
pid=$!
trap 'kill $pid 2>/dev/null; wait $pid 2>/dev/null || true' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; do
  kill -0 $pid 2>/dev/null || { echo "stubs/run.sh: the stand-in server did not start" >&2; exit 1; }
  sleep 0.5
done

status=0
"$@" || status=$?
exit $status
