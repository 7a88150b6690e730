#!/usr/bin/env bash
# Start command: builds what is out of date, starts the update server stand-in,
# runs update.exe in its install folder (copying it there when it is missing)
# and stops the server when update.exe exits.
# Usage: stubs/start.sh [INSTALL_FOLDER [SERVED_FOLDER]]; PORT sets the server's port,
# WORKDIR the working directory (INSTALL_FOLDER by default).
set -u
here=$(cd "$(dirname "$0")" && pwd)
release=$here/../src/update/bin/Release
make -s -C "$here/.." >&2 || exit 1
install=$(cd "${1:-$release}" && pwd) || exit 1
port=${PORT:-8765}
[ -f "$install/update.exe" ] || cp "$release/update.exe" "$release/libkernel32.so" "$install/"
python3 "$here/update-server/server.py" "$port" "${2:-$here/update-server}" 2>/dev/null &
server=$!
trap 'kill $server' EXIT
until (: >/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do kill -0 $server || exit 1; sleep 0.1; done
cd "${WORKDIR:-$install}" && MONO_IOMAP=all http_proxy=http://127.0.0.1:$port mono "$install/update.exe"
