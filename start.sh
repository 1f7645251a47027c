#!/usr/bin/env bash
# Starts SelectOR under Xvfb and Mono on the test content folder (tests/data/Content), with the
# stand-ins of stubs/ it talks to: the backend (port 54321), the room server (port 30000, on the
# first route, its AI trains from the backend's room timetable) and the simulator (stubs/Simulator, as the simulator folder). The settings that
# point the program at them are written into ~/.config/Open Rails/SelectOR/prefs.json (AppPrefs);
# the file's other settings are kept.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build SelectOR.slnx -v q -nologo >/dev/null
content="$PWD/tests/data/Content"
route="$(ls -d "$content"/ROUTES/*/ | head -1)"
prefs="$HOME/.config/Open Rails/SelectOR/prefs.json"
mkdir -p "$(dirname "$prefs")"
python3 - "$prefs" "$content" "$PWD/stubs/Simulator/bin/Debug/net48" <<'PY'
import json, os, sys
p, content, ordir = sys.argv[1:]
d = json.load(open(p)) if os.path.exists(p) else {}
d.update(ContentDir=content, OrDir=ordir, RoomHost="127.0.0.1", RoomPort=30000,
         BackendUrl="http://127.0.0.1:54321", User="jefe", Password="jefe-selector")
json.dump(d, open(p, "w"), indent=2)
PY
mono stubs/Backend/bin/Debug/net48/SelectOR.Backend.exe 54321 /tmp/selector-backend.json & back=$!
mono stubs/RoomServer/bin/Debug/net48/SelectOR.RoomServer.exe 30000 "$route" http://127.0.0.1:54321 jefe jefe-selector & room=$!
trap 'kill $back $room 2>/dev/null' EXIT
sleep 2
xvfb-run -a ${XVFB_ARGS:+-s "$XVFB_ARGS"} mono src/bin/Debug/net48/SelectOR.exe "$@"
