#!/usr/bin/env bash
# Builds everything, starts the program with its services (./start.sh) and runs the tests over HTTP.
set -euo pipefail
cd "$(dirname "$0")"
./start.sh
set +e
dotnet test tests/NorvoRo.Tests -nologo -v q --logger "console;verbosity=normal" | tee run/test.log
rc=${PIPESTATUS[0]}
echo "tests: $(grep -c '^  Passed ' run/test.log) passed, $(grep -c '^  Failed ' run/test.log) failed"
exit $rc
