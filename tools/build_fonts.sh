#!/bin/bash
# Builds the SpriteFont .xnb files from tools/fonts/*.spritefont with MonoGame's content
# builder. Needs: apt-get install fonts-dejavu-core fontconfig, and
# dotnet tool install --tool-path /tmp/mgcb dotnet-mgcb --version 3.8.3 (or set MGCB).
set -e
here=$(cd "$(dirname "$0")" && pwd)
MGCB=${MGCB:-/tmp/mgcb/mgcb}
if [ ! -x "$MGCB" ]; then
	dotnet tool install --tool-path "$(dirname "$MGCB")" dotnet-mgcb --version 3.8.3
fi
obj=$(mktemp -d)
args=()
for f in "$here"/fonts/*.spritefont; do
	args+=("/build:$f")
done
cd "$here/fonts"
"$MGCB" /platform:DesktopGL /profile:Reach /compress:False /outputDir:"$here/../Content/Fonts" \
	/intermediateDir:"$obj" /importer:FontDescriptionImporter /processor:FontDescriptionProcessor "${args[@]}"
rm -rf "$obj"
python3 "$here/fix_font_advance.py" "$here"/../Content/Fonts/*.xnb
