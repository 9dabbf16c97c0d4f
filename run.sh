#!/usr/bin/env bash
# Starts one program the way its user starts it:
#   bash run.sh RenveVia
#   bash run.sh PridaRio [options]     (options as PridaRio --help lists; exit code passed on)
#   bash run.sh GarveVan               (inside the Rhino stand-in; type command names, Exit ends it)
# Uses $DISPLAY when set, else a virtual X server of its own.
set -uo pipefail
cd "$(dirname "$0")"
part="${1:-}"; shift || true

case "$part" in
  RenveVia) exe=003_RenveVia/bin/Debug/net48/RenveVia.exe ;;
  PridaRio) exe=002_PridaRio/bin/Debug/net48/PridaRio.exe ;;
  GarveVan) exe=stubs/Rhino/bin/Debug/net48/RhinoCommon.exe ;;
  *) echo "usage: bash run.sh RenveVia | PridaRio [options] | GarveVan" >&2; exit 2 ;;
esac

[ -f "$exe" ] || dotnet build Program.sln -nologo -v:q -clp:ErrorsOnly || exit 1
export MONO_IOMAP=all
if [ "$part" = GarveVan ]; then
  # The Rhino stand-in loads the plug-in; the plug-in finds Yak as "Rhino 9/System/Yak.exe" under
  # its working folder (Program Files is empty under Mono).
  plugin="$PWD/001_GarveVan/bin/Debug/net48/GarveVan.dll"
  exe="$PWD/$exe"
  host=stubs/Rhino/bin/host
  mkdir -p "$host/Rhino 9/System"
  cp stubs/Yak/bin/Debug/net48/Yak.exe "$host/Rhino 9/System/Yak.exe"
  cd "$host"
  set -- "$plugin"
fi
if [ -n "${DISPLAY:-}" ]; then
  mono "$exe" "$@"
else
  xvfb-run -a -s "-screen 0 1280x1024x24" mono "$exe" "$@"
fi
