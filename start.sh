#!/usr/bin/env bash
# Starts SelectOR under Xvfb and Mono on the test content folder (tests/data/Content),
# with the stand-ins of stubs/ that the program talks to. Settings go to
# ~/.config/Open Rails/SelectOR/prefs.json (AppPrefs); an existing file is kept.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build SelectOR.slnx -v q -nologo >/dev/null
prefs="$HOME/.config/Open Rails/SelectOR/prefs.json"
if [ ! -f "$prefs" ]; then
  mkdir -p "$(dirname "$prefs")"
  cat > "$prefs" <<JSON
{ "ContentDir": "$PWD/tests/data/Content" }
JSON
fi
exec xvfb-run -a ${XVFB_ARGS:+-s "$XVFB_ARGS"} mono src/bin/Debug/net48/SelectOR.exe "$@"
