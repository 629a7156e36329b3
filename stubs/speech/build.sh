#!/bin/sh
# Builds the System.Speech stand-in (see the top of System.Speech.cs) into stubs/bin:
#   stubs/bin/System.Speech.dll  (unsigned, version 4.0.0.0; speaks through espeak-ng)
# Run the app or a test under Mono with MONO_PATH=<repo>/stubs/bin so this is the one loaded.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
out=$(cd "$here/.." && pwd)/bin
mkdir -p "$out"
mcs -nologo -target:library -optimize+ -warnaserror+ -r:System.Core.dll -out:"$out/System.Speech.dll" "$here/System.Speech.cs"
echo "built $out/System.Speech.dll"
