#!/usr/bin/env bash
# Installs what the build, the stand-ins and the tests need (Debian packages), builds the program
# and every stand-in into out/, and runs the tests under Xvfb. Needs the .NET SDK on PATH.
set -euo pipefail
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
$sudo apt-get update
$sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends \
  mono-complete libmono-2.0-dev libx11-dev gcc pkg-config python3 \
  xvfb xdotool imagemagick tesseract-ocr fonts-nanum fonts-dejavu-core

dotnet build stubs/Win32/Win32.csproj
dotnet build tests/MapleHunt.Tests.csproj
gcc -shared -fPIC -O2 -o out/libwin32.so stubs/Win32/win32.c $(pkg-config --cflags mono-2) -lX11 -lpthread

# The tests write settings, cache and key under a data folder of their own, on a screen of their own.
work=$(mktemp -d)
Xvfb -displayfd 3 -screen 0 1920x1080x24 -nolisten tcp 3>"$work/display" 2>/dev/null &
screen=$!
trap 'kill $screen; rm -rf "$work"' EXIT
until [ -s "$work/display" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$work/display") XDG_DATA_HOME="$work/data"
mkdir -p "$XDG_DATA_HOME"
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
run() { mono "$runner" out/MapleHunt.Tests.dll -noshadow -noappdomain -parallel none "$@" | tee -a "$work/log"; return "${PIPESTATUS[0]}"; }
status=0
run -notrait Server=lookup || status=1
PELRAVIA_MAPLE_LOCAL_TEST=1 run -trait Server=lookup || status=1
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$work/log" | tr -dc '0-9,\n' |
  awk -F, '{ t += $1; f += $2 + $3; s += $4 } END { printf "Tests: %d passed, %d failed, %d skipped\n", t - f - s, f, s }'
exit $status
