#!/usr/bin/env bash
# Starts the wizard on this machine: builds it and the stand-ins of stubs/, puts osql.exe and
# System.ServiceProcess.dll beside the exe, registers the SQL Server stand-in as the service
# MSSQL$E3 and starts it, then runs the wizard (on Xvfb display :99 when no display is set).
# Arguments go to the wizard, e.g. ./start.sh UI_CS
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
for project in "$here"/src/EnterpriseInstaller.csproj "$here"/stubs/*/*.csproj; do
    dotnet build -nologo -v q "$project" >/dev/null
done
out=$here/src/bin/Debug/net48
cp "$here"/stubs/osql/bin/Debug/net48/osql.exe "$here"/stubs/ServiceProcess/bin/Debug/net48/System.ServiceProcess.dll "$out/"

export MONO_IOMAP=all NTLM_USER_FILE="$out/ntlm_user"
echo ":$(id -un):x" > "$NTLM_USER_FILE"
mono "$here"/stubs/SqlServer/bin/Debug/net48/SqlServer.exe --register E3

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 & sleep 1; }
    echo "The wizard runs on display :99"
fi
exec mono "$out/EnterpriseInstaller.exe" "$@"
