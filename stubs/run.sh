#!/usr/bin/env bash
# Runs the PC check here: builds it, starts the PassMark stand-in on port 5087, runs the check
# against it with a WMI repository (stubs/System.Management/sample.txt unless one is given),
# then stops the stand-in. Usage: bash stubs/run.sh [REPOSITORY]
set -euo pipefail
repo=$(realpath "${1:-$(dirname "$0")/System.Management/sample.txt}")
cd "$(dirname "$0")/.."
dotnet build -v q -nologo src/TOROPCCheck.csproj > /dev/null
dotnet build -v q -nologo stubs/PassMark/PassMark.csproj > /dev/null
dotnet stubs/PassMark/bin/Debug/net10.0/PassMark.dll 5087 & stub=$!
trap 'kill $stub' EXIT
until (exec 3<> /dev/tcp/127.0.0.1/5087) 2> /dev/null; do kill -0 $stub; sleep 0.2; done
mkdir -p "$HOME/Desktop"
SystemDrive=/ VALNETRA_PC_CHECK_NO_OPEN=1 WMI_REPOSITORY="$repo" VALNETRA_PC_CHECK_PASSMARK_URL=http://127.0.0.1:5087 \
    mono src/bin/Debug/net48/TOROPCCheck.exe
