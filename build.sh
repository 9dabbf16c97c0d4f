#!/usr/bin/env bash
# Builds Program.sln and runs every test assembly under Mono and X.
# Ends with the line "N passed, N failed"; exits non-zero on any build or test failure.
set -uo pipefail
cd "$(dirname "$0")"

# Mono, its GDI+ and a virtual X server, installed when missing.
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || ! command -v xauth >/dev/null \
   || ! ls /usr/lib/libgdiplus.so* /usr/lib/*/libgdiplus.so* >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libgdiplus xvfb xauth >/dev/null || exit 1
fi

dotnet build Program.sln -nologo -v:q -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1280x1024x24")

passed=0; failed=0
for dll in */tests/bin/Debug/net48/*.Tests.dll; do
  # Each test assembly gets a home of its own: its registry (Mono keeps HKCU there), AppData and logs.
  home=$(mktemp -d)
  out=$(HOME="$home" XDG_CONFIG_HOME= XDG_DATA_HOME= "${xvfb[@]}" mono "$runner" "$dll" -nologo -noshadow 2>&1)
  rc=$?
  echo "$out"
  rm -rf "$home"
  line=$(echo "$out" | grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' | tail -1)
  if [ -z "$line" ]; then failed=$((failed + 1)); continue; fi
  read -r total errors fails skipped < <(echo "$line" | grep -Eo '[0-9]+' | tr '\n' ' ')
  passed=$((passed + total - errors - fails - skipped))
  failed=$((failed + errors + fails))
  [ "$rc" -eq 0 ] || [ $((errors + fails)) -gt 0 ] || failed=$((failed + 1))
done

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
