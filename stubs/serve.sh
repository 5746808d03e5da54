#!/usr/bin/env bash
# Stand-in for the web hosts: starts stubs/webhosts.py, runs COMMAND... with HTTPS_PROXY and
# SSL_CERT_FILE pointing at it, stops it, and exits with COMMAND's code.
set -u
folder=$(mktemp -d)
python3 "$(dirname "$0")/webhosts.py" "$folder" &
pid=$!
for _ in $(seq 100); do
    [ -f "$folder/port" ] && break
    sleep 0.1
done
if [ ! -f "$folder/port" ]; then
    echo "serve.sh: el sustituto de los hosts web no arrancó" >&2
    kill "$pid" 2>/dev/null
    rm -rf "$folder"
    exit 1
fi
HTTPS_PROXY="http://127.0.0.1:$(cat "$folder/port")" SSL_CERT_FILE="$folder/ca.pem" "$@"
code=$?
kill "$pid"
wait "$pid" 2>/dev/null
rm -rf "$folder"
exit $code
