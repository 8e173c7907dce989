#!/usr/bin/env bash
# The one command that builds Pelnoro and runs all its tests (see README.md).
# It installs (as root) and starts a local Firebird 3 server when missing, and hands the tests
# their connection through PELNORO_TEST_FB_* environment variables.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v fbguard >/dev/null && [ ! -x /usr/sbin/fbguard ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y firebird3.0-server firebird3.0-utils
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; then
  mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
  su -s /bin/sh firebird -c '/usr/sbin/fbguard -daemon -forever'
  for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
fi

export PELNORO_TEST_FB_HOST=localhost
export PELNORO_TEST_FB_USER=SYSDBA
export PELNORO_TEST_FB_PASSWORD="$(sed -n 's/^ISC_PASSWORD="\{0,1\}\([^"]*\)"\{0,1\}$/\1/p' /etc/firebird/3.0/SYSDBA.password)"
export PELNORO_TEST_FB_DIR=/var/tmp/pelnoro-tests
mkdir -p "$PELNORO_TEST_FB_DIR" && chown firebird:firebird "$PELNORO_TEST_FB_DIR" && chmod 1777 "$PELNORO_TEST_FB_DIR"

dotnet build Pelnoro.sln -nologo -v q
log="$(mktemp)"
status=0
dotnet test tests/Pelnoro.Tests/Pelnoro.Tests.csproj --no-build -nologo -v q --logger "console;verbosity=normal" \
  | tee "$log" || status=$?
passed="$(sed -n 's/^ *Passed: *\([0-9]*\) *$/\1/p' "$log" | tail -n 1)"
failed="$(sed -n 's/^ *Failed: *\([0-9]*\) *$/\1/p' "$log" | tail -n 1)"
rm -f "$log"
echo "tests: ${passed:-0} passed, ${failed:-0} failed"
exit "$status"
