#!/usr/bin/env bash
# Starts the program against the stand-ins in stubs/: builds it into stubs/run/app, starts the
# Firebase stand-in (port 9099) and the hbbs stand-in (port 21116) on 127.0.0.1, builds the
# user32 stand-in, puts stubs/appsettings.json beside the exe and runs it with mono on the
# current X display (under xvfb-run where there is none). The stand-ins stop when it ends.
# Each run starts from stubs/data.json; the database it leaves is stubs/run/data.json.
# ONLINE lists the IDs that the hbbs stand-in reports online.
set -euo pipefail
cd "$(dirname "$0")/.."
goc=$PWD
chay=$goc/stubs/run
mkdir -p "$chay"
dotnet build src/DieuKhienTuXa.csproj -nologo -v q -o "$chay/app"
gcc -shared -fPIC -o "$chay/libuser32.so" stubs/user32.c
cp stubs/data.json "$chay/data.json"
sed "s#\"stubs/rustdesk\"#\"$goc/stubs/rustdesk\"#" stubs/appsettings.json > "$chay/app/appsettings.json"

python3 stubs/firebase.py --port 9099 --accounts stubs/accounts.json --data "$chay/data.json" \
  --tokens "$chay/tokens.json" > "$chay/firebase.log" 2>&1 &
firebase=$!
python3 stubs/hbbs.py --port 21116 --online "${ONLINE:-38476402,51203877}" > "$chay/hbbs.log" 2>&1 &
hbbs=$!
trap 'kill $firebase $hbbs 2>/dev/null' EXIT
for log in "$chay/firebase.log" "$chay/hbbs.log"; do
  for _ in $(seq 50); do grep -q '^port' "$log" 2>/dev/null && break; sleep 0.1; done
  grep -q '^port' "$log" || { cat "$log"; exit 1; }
done

export LD_LIBRARY_PATH="$chay${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -n "${DISPLAY:-}" ]; then mono "$chay/app/DieuKhienTuXa.exe"
else xvfb-run -a mono "$chay/app/DieuKhienTuXa.exe"; fi
