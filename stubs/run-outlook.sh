#!/bin/sh
# Starts the stand-ins for SharePoint and for Outlook with Add-in Express, with the add-in (001) loaded from its build
# output. Builds nothing: run `dotnet build Telvivex.sln` first. Arguments go to the host, e.g. --url <link>,
# --store <file> (default ~/.local/share/OutlookHost/store.dat). SHAREPOINT_PORT sets the SharePoint port (8642).
cd "$(dirname "$0")/.." || exit 1
HOST=stubs/OutlookHost/bin/Debug/net48/OutlookHost.exe
ADDIN=ObvirioTelvivex/bin/Debug/net48
SP=stubs/SharePoint/bin/Debug/net48/SharePointServer.exe
for f in "$HOST" "$SP" "$ADDIN/Obvirio.Telvivex.dll"; do
  [ -f "$f" ] || echo "run-outlook.sh: $f is missing (run dotnet build Telvivex.sln)" >&2
done
mono "$SP" --port "${SHAREPOINT_PORT:-8642}" &
SP_PID=$!
trap 'kill $SP_PID 2>/dev/null' EXIT INT TERM
if [ -z "$DISPLAY" ]; then
  xvfb-run -a -s "-screen 0 1280x1024x24" mono "$HOST" --addin-dir "$ADDIN" "$@"
else
  mono "$HOST" --addin-dir "$ADDIN" "$@"
fi
