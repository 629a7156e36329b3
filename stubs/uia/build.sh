#!/bin/sh
# Builds the UI Automation stand-ins (see the top of each .cs file) into stubs/bin:
#   stubs/bin/UIAutomationTypes.dll, stubs/bin/UIAutomationClient.dll  (unsigned, version 4.0.0.0)
# Run the app or a test under Mono with MONO_PATH=<repo>/stubs/bin so these are the ones loaded.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
out=$(cd "$here/.." && pwd)/bin
mkdir -p "$out"
mcs -nologo -target:library -optimize+ -warnaserror+ -out:"$out/UIAutomationTypes.dll" "$here/UIAutomationTypes.cs"
mcs -nologo -target:library -optimize+ -warnaserror+ -r:"$out/UIAutomationTypes.dll" -out:"$out/UIAutomationClient.dll" "$here/UIAutomationClient.cs"
echo "built $out/UIAutomationTypes.dll $out/UIAutomationClient.dll"
