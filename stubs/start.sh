#!/bin/sh
# Starts LMAX Exporter with its stand-ins: the venue stand-in on 127.0.0.1:8765, and
# stubs/Settings.xml in the program's folder when that folder has none.
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo || exit 1
python3 stubs/venue.py 8765 &
VENUE=$!
trap 'kill $VENUE' EXIT
cd src/bin/Debug/net48
[ -f Settings.xml ] || cp ../../../../stubs/Settings.xml .
mono LmaxExporter.exe
