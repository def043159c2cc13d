#!/usr/bin/env bash
# Restores NuGet packages and builds every project into out/ (the one program folder).
set -eu
cd "$(dirname "$0")/.."
bash tools/prereqs.sh
bash stubs/native/build.sh out
dotnet build dalvora.slnx -nologo -v quiet -clp:ErrorsOnly
