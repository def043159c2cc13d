#!/usr/bin/env bash
# Installs, builds, starts the servers the tests need (Xvfb, the backend stand-in, mosquitto), runs the
# xunit project under Mono and prints "N passed, N failed" on the last line. Exits non-zero when a test
# fails or none ran.
set -u
cd "$(dirname "$0")/.."
ROOT=$(pwd)
bash tools/build.sh || { echo "0 passed, 1 failed"; exit 1; }
dotnet build tests/Tests.csproj -nologo -v quiet -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }
. tools/services.sh
services_start
trap services_stop EXIT
RUNNER=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
rm -f tests/bin/results.xml
MONO_IOMAP=all mono "$RUNNER" tests/bin/Tests.dll -parallel none -noshadow -xml tests/bin/results.xml "$@"
passed=0; failed=0
if [ -f tests/bin/results.xml ]; then
  passed=$(grep -o '<assembly [^>]*' tests/bin/results.xml | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*' | awk '{s+=$1} END {print s+0}')
  failed=$(grep -o '<assembly [^>]*' tests/bin/results.xml | grep -oE ' (failed|errors)="[0-9]*"' | grep -o '[0-9]*' | awk '{s+=$1} END {print s+0}')
fi
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
