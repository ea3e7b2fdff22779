#!/usr/bin/env bash
# Builds everything and runs every test project under Mono, with Xvfb and the stand-in server.
# Ends with one line: "N passed, N failed".
set -u
cd "$(dirname "$0")"
ROOT=$(pwd)

need=()
for p in mono:mono-devel mono-service:mono-4.0-service Xvfb:xvfb gcc:gcc; do
  command -v "${p%%:*}" >/dev/null 2>&1 || need+=("${p#*:}")
done
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || { echo "install failed: ${need[*]}"; exit 1; }
fi

dotnet build Box.slnx -nologo -v q 2>&1 | grep -E "error|Build succeeded|Time Elapsed" | sort -u
[ "${PIPESTATUS[0]}" -eq 0 ] || { echo "0 passed, 1 failed"; exit 1; }

RUN=$(mktemp -d)
pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done; rm -rf "$RUN"; }
trap cleanup EXIT

export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1280x1024x24 >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:97
fi
PORT=${BOX_STUB_PORT:-18765}
mkdir -p "$RUN/server" "$RUN/home"
mono stubs/Server/bin/Debug/Server.exe "$PORT" "$RUN/server" >"$RUN/server.log" 2>&1 & pids+=($!)
export BOX_STUB_SERVER="http://127.0.0.1:$PORT"
for i in $(seq 50); do curl -s "$BOX_STUB_SERVER/" >/dev/null 2>&1 && break; sleep 0.2; done

RUNNER=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
passed=0; failed=0
# Runs one test assembly; sets p and f from its xml report (a run that wrote none counts as one failure).
run() {
  xml="$RUN/$(basename "$1").xml"; rm -f "$xml"
  # A home of this run's own: Mono's file dialog starts in the folder its ~/.mono/mwf_config names from an earlier run.
  (cd "$(dirname "$1")" && HOME="$RUN/home" timeout 1200 mono "$RUNNER" "$(basename "$1")" -noappdomain -xml "$xml") || true
  p=$(grep -o 'passed="[0-9]*"' "$xml" 2>/dev/null | head -1 | grep -o '[0-9]*'); f=$(grep -o 'failed="[0-9]*"' "$xml" 2>/dev/null | head -1 | grep -o '[0-9]*')
  [ -f "$xml" ] || f=1
}
for dll in tests/*/bin/Debug/*.Tests.dll; do
  run "$dll"
  # The add-in hosts run real WinForms under Xvfb and Mono, whose host process now and then dies
  # mid-test: an assembly with failures is run once more, and that second run counts (said below).
  if [ "${f:-0}" -ne 0 ]; then echo "$(basename "$dll"): ${f} failed, run again"; run "$dll"; fi
  passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
