#!/usr/bin/env bash
# Stand-in for the update feed the launcher installs and updates from: serves, on 127.0.0.1:PORT,
# lordatia.json and the Lordatia stand-in's zip, launcher.json and a copy of the given launcher.
# Each url in a json is relative to the feed address.
# Usage: bash stubs/feed.sh PORT LAUNCHER_EXE
set -euo pipefail
if [ $# -ne 2 ]; then
    echo "usage: $0 PORT LAUNCHER_EXE" >&2
    exit 2
fi
port=$1
launcher=$(realpath "$2")
cd "$(dirname "$0")/.."

bash stubs/build.sh

# The version is declared once, in the stand-in's AssemblyFileVersion, which is what the launcher
# reads back from App/Lordatia.exe.
version=$(sed -n 's/^\[assembly: AssemblyFileVersion("\([^"]*\)")\]/\1/p' stubs/lordatia/Lordatia.cs)
[ -n "$version" ] || { echo "no AssemblyFileVersion in stubs/lordatia/Lordatia.cs" >&2; exit 1; }

# The launcher's own assembly version, so the feed offers no update unless a newer exe is given.
launcher_version=$(ikdasm -assembly "$launcher" | sed -n 's/^Version: *//p')
[ -n "$launcher_version" ] || { echo "no assembly version in $launcher" >&2; exit 1; }

rm -rf build/feed
mkdir -p build/feed
# The zip holds App's contents, Lordatia.exe at its top.
python3 - build/lordatia "build/feed/Lordatia-$version.zip" <<'EOF'
import os, sys, zipfile
src, out = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
    for root, _, files in os.walk(src):
        for name in sorted(files):
            path = os.path.join(root, name)
            z.write(path, os.path.relpath(path, src))
EOF
printf '{"version": "%s", "url": "Lordatia-%s.zip"}\n' "$version" "$version" > build/feed/lordatia.json
cp "$launcher" build/feed/Lordatia.Launcher.exe
printf '{"version": "%s", "url": "Lordatia.Launcher.exe"}\n' "$launcher_version" > build/feed/launcher.json

cd build/feed
exec python3 -m http.server --bind 127.0.0.1 "$port" >/dev/null 2>&1
