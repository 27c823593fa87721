#!/usr/bin/env bash
# Stand-in for the Telegram Bot API (stubs/telegram/server.py), reached as Mono's HTTP proxy.
# Makes a throwaway CA in DIR (ca.pem) and a certificate for api.telegram.org signed by it, starts
# the server on 127.0.0.1:PORT for the bot token TOKEN and returns when it is ready. It prints the
# server's pid, then what the program's environment needs: Mono's HttpClient takes the proxy for
# https addresses from https_proxy (http ones stay direct) and skips the hosts in no_proxy; Mono
# trusts a CA placed in ~/.config/.mono/new-certs/Trust under its subject hash (remove it when done).
# Needs openssl. Usage: stubs/telegram/run.sh DIR PORT TOKEN      (stop it by killing the pid)
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd); port=$2; token=$3
if [ ! -f "$dir/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=barojangbu test CA $(date +%s%N)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$dir/ca.key" -out "$dir/ca.pem" >/dev/null 2>&1
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.telegram.org" -keyout "$dir/key.pem" -out "$dir/req.pem" >/dev/null 2>&1
  printf 'subjectAltName=DNS:api.telegram.org\nextendedKeyUsage=serverAuth\n' > "$dir/ext.cnf"
  openssl x509 -req -in "$dir/req.pem" -CA "$dir/ca.pem" -CAkey "$dir/ca.key" -CAcreateserial -days 30 \
    -extfile "$dir/ext.cnf" -out "$dir/cert.pem" >/dev/null 2>&1
fi
python3 "$(dirname "$0")/server.py" --port "$port" --token "$token" --cert "$dir/cert.pem" --key "$dir/key.pem" \
  >"$dir/server.log" 2>&1 &
pid=$!
for _ in $(seq 1 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
    echo "$pid"
    echo "export https_proxy=http://127.0.0.1:$port no_proxy=127.0.0.1,localhost"
    echo "cp '$dir/ca.pem' ~/.config/.mono/new-certs/Trust/$(openssl x509 -subject_hash -noout -in "$dir/ca.pem").0"
    exit 0
  fi
  kill -0 "$pid" 2>/dev/null || { cat "$dir/server.log" >&2; exit 1; }
  sleep 0.1
done
echo "the Telegram stand-in did not start" >&2; kill "$pid" 2>/dev/null; exit 1
