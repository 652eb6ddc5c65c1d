#!/usr/bin/env bash
# Builds the program and the tests, starts the Azure stand-in, runs the tests under Mono
# and prints "N passed, N failed". Exit code 1 where a test fails.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/SmartScale.Tests.csproj -nologo -v q
out=tests/bin/Debug/net48
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
rm -f "$out/results.xml"
eval "$(bash stubs/azure/start.sh tests/azure-state.json)"
trap 'bash stubs/azure/stop.sh' EXIT
# the machine's MachineGuid, which Worker.GetVmInfoFromMachine reads from the registry, for this run
mkdir -p "$XDG_CONFIG_HOME/registry/LocalMachine/software/microsoft/cryptography"
echo '<values><value name="MachineGuid" type="string">4d4d4d4d-0000-4000-8000-000000000001</value></values>' > "$XDG_CONFIG_HOME/registry/LocalMachine/software/microsoft/cryptography/values.xml"
status=0
(cd "$out" && MONO_REGISTRY_PATH="$XDG_CONFIG_HOME/registry" mono "$runner" SmartScale.Tests.dll -noshadow -xml results.xml) || status=$?
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
PY
exit $status
