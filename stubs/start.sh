#!/usr/bin/env bash
# Starts the launcher against the stand-ins: the portal stand-in on 127.0.0.1:8765, and a copy of
# the stand-in client outside the checkout (so saving settings or playing leaves it clean), then
# the launcher window, under xvfb-run where there is no display. The portal stops with the window.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
client=${DALNEMEX_CLIENT_DIR:-$(mktemp -d)/client}
mkdir -p "$client"
[ -e "$client/main.exe" ] || cp -r "$here/client/." "$client/"
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$here/portal" >/dev/null 2>&1 &
portal=$!
trap 'kill $portal' EXIT
echo "client folder: $client"
run=(dotnet run --project "$here/../Launcher.App")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
DALNEMEX_LP_URL=http://127.0.0.1:8765 DALNEMEX_CLIENT_DIR=$client "${run[@]}"
