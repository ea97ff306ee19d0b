#!/usr/bin/env bash
# Starts the launcher here, under Mono: builds it and the stand-ins, serves the update-feed
# stand-in on 127.0.0.1, lays out the portable folder run/ and runs Lordatia.Launcher.exe there
# with the given arguments, the Win32 stand-in on LD_LIBRARY_PATH and Explorer's on PATH. The feed
# stops when the launcher ends. Needs a display: xvfb-run -a bash stubs/start.sh
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
port=${LORDATIA_FEED_PORT:-8765}
dotnet build src/Lordatia.Launcher.csproj -c Release -nologo -v q
mkdir -p run/Profiles
cp src/bin/Release/net48/Lordatia.Launcher.exe run/
# The feed script also builds the Win32 and Lordatia stand-ins before it serves.
bash stubs/feed.sh "$port" run/Lordatia.Launcher.exe &
feed=$!
trap 'kill $feed 2>/dev/null' EXIT
# Points the portable folder at the local feed unless it already names one.
python3 - run/Profiles/settings.json "http://127.0.0.1:$port/" <<'PY'
import json, os, sys, time, urllib.request
path, url = sys.argv[1], sys.argv[2]
settings = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
if not settings.get("UpdateUrl"):
    settings["UpdateUrl"] = url
    json.dump(settings, open(path, "w"))
for _ in range(100):
    try:
        urllib.request.urlopen(settings["UpdateUrl"] + "lordatia.json", timeout=1).read()
        break
    except Exception:
        time.sleep(0.2)
PY
export LD_LIBRARY_PATH="$root/build/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Debian's /etc/mono/config maps kernel32.dll to the runtime itself, so the stand-in is preloaded
# for its entries to be found there.
export LD_PRELOAD="$root/build/win32/libkernel32.so"
export PATH="$root/stubs/bin:$PATH"
cd run
mono Lordatia.Launcher.exe "$@"
