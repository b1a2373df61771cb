#!/usr/bin/env bash
# The project's test command: setup.sh (install, MariaDB, build), then the xunit tests under mono and
# Xvfb with stubs/ first on PATH. Prints "N passed, N failed" and exits non-zero on any failure.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/setup.sh"

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
results=$(mktemp --suffix=.xml)
status=0
PATH="$root/stubs:$PATH" xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    "$root/tests/SOLMERA.Tests/bin/Release/net48/SOLMERA.Tests.dll" -noshadow -xml "$results" || status=$?
python3 -c 'import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("tests: %s passed, %d failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))' "$results"
exit $status
