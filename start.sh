#!/usr/bin/env bash
# Builds if needed and starts the receptor under Mono, with the kernel32 stand-in loaded;
# inside Xvfb (1280×800, open to local screenshots) when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v quiet
gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c
export LD_PRELOAD="$PWD/stubs/libkernel32.so"
receptor=(mono src/bin/Debug/net48/EduShare.Receptor.exe)
if [ -n "${DISPLAY:-}" ]; then
    exec "${receptor[@]}"
fi
exec xvfb-run -a -s "-screen 0 1280x800x24 -ac" sh -c 'echo "Xvfb en $DISPLAY" >&2; exec "$@"' sh "${receptor[@]}"
