#!/usr/bin/env bash
# Builds every project of the repository, the native win32 stand-in included:  ./build.sh
# Builds, then runs every test suite under Mono and Xvfb:                         ./build.sh test
# The last line of a test run is "N passed, N failed", summed over the suites.
set -uo pipefail
cd "$(dirname "$0")"

dotnet build Security.sln -c Release -nologo -clp:ErrorsOnly || exit 1
[ "${1:-}" = test ] || exit 0

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
results=$(mktemp -d)
export MONO_IOMAP=all
# Private certificate stores and key containers for the run, so a run leaves the user's alone.
export XDG_CONFIG_HOME="$results/config" GOST_CSP_CONTAINERS="$results/containers"
status=0
for suite in tests/*/; do
    name=$(basename "$suite")
    xvfb-run -a mono "$runner" "$suite/bin/Release/net48/$name.dll" -noshadow -xml "$results/$name.xml" || status=1
done

python3 - "$results" <<'PY'
import glob, sys, xml.etree.ElementTree as ET
passed = failed = 0
for path in glob.glob(sys.argv[1] + "/*.xml"):
    for assembly in ET.parse(path).getroot().iter("assembly"):
        passed += int(assembly.get("passed", 0))
        failed += int(assembly.get("failed", 0)) + int(assembly.get("errors", 0))
print(f"{passed} passed, {failed} failed")
PY
exit $status
