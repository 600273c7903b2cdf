#!/bin/sh
# Construit le programme et ses tests, puis les passe sous Mono (sous Xvfb sans écran) ;
# la dernière ligne est « N passed, N failed, N skipped ».
set -e
cd "$(dirname "$0")"
dotnet build Tests/Tests.csproj -c Release -nologo -v q
RUNNER=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
# Le programme est français : ses tests tournent sous sa culture.
export LANG=fr_FR.UTF-8
set +e
if [ -n "$DISPLAY" ]; then
  mono "$RUNNER" Tests/bin/Release/net48/Tests.dll -noshadow -xml results.xml
else
  xvfb-run -a -s "-screen 0 1280x800x24" mono "$RUNNER" Tests/bin/Release/net48/Tests.dll -noshadow -xml results.xml
fi
rc=$?
set -e
sed -n 's/.*<assembly [^>]*passed="\([0-9]*\)" failed="\([0-9]*\)" skipped="\([0-9]*\)".*/\1 passed, \2 failed, \3 skipped/p' results.xml
exit $rc
