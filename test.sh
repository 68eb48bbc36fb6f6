#!/usr/bin/env bash
# Builds Driver_Lormelin, its tests and the stand-ins of stubs/, then runs every test under Mono in
# Xvfb on a fresh host folder build/host-test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
rm -rf build/host-test build/test-results.xml
export WINDOWS_STANDIN_DIR=$PWD/build/host-test
export XDG_DESKTOP_DIR=$WINDOWS_STANDIN_DIR/Desktop
source stubs/env.sh
runner=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Driver_Lormelin.Tests.dll -noshadow -verbose -xml build/test-results.xml || status=$?
python3 -c 'import sys, xml.etree.ElementTree as x; a = x.parse(sys.argv[1]).getroot().find("assembly"); print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))' build/test-results.xml
exit $status
