#!/usr/bin/env bash
# Starts one program the way its user starts it:
#   bash run.sh RenveVia
#   bash run.sh PridaRio [options]     (options as PridaRio --help lists; exit code passed on)
# Uses $DISPLAY when set, else a virtual X server of its own.
set -uo pipefail
cd "$(dirname "$0")"
part="${1:-}"; shift || true

case "$part" in
  RenveVia) exe=003_RenveVia/bin/Debug/net48/RenveVia.exe ;;
  PridaRio) exe=002_PridaRio/bin/Debug/net48/PridaRio.exe ;;
  *) echo "usage: bash run.sh RenveVia | PridaRio [options]" >&2; exit 2 ;;
esac

[ -f "$exe" ] || dotnet build Program.sln -nologo -v:q -clp:ErrorsOnly || exit 1
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  mono "$exe" "$@"
else
  xvfb-run -a -s "-screen 0 1280x1024x24" mono "$exe" "$@"
fi
