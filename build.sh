#!/usr/bin/env bash
# Builds every program (the launchers first, then the setup with them embedded, then the tests)
# and runs the xunit tests under Mono inside Xvfb. Prints "N passed, N failed" at the end.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Tests/Tests.csproj -nologo -c Release
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mkdir -p out
status=0
MONO_IOMAP=all xvfb-run -a mono "$runner" Tests/bin/Release/net48/Tests.dll -noappdomain -parallel none -xml out/tests.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("out/tests.xml").getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed", "0"), int(a.get("failed", "0")) + int(a.get("errors", "0"))))
PY
exit $status
