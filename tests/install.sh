#!/usr/bin/env bash
# Builds the installer and runs the real exe in scratch copies of stubs/game; needs a display (see README).
set -u
cd "$(dirname "$0")/.."
scratch=$(mktemp -d)
dotnet build -c Release src/tools/pictures_patch > "$scratch/build.log" || { cat "$scratch/build.log"; echo "0 passed, 1 failed"; exit 1; }
exe=$PWD/src/tools/pictures_patch/bin/Release/net48/pictures_patch.exe
original=$(sha256sum < stubs/game/data/picture.lib)
patched=$(grep -o 'PatchedHash = "[0-9a-f]*' src/tools/pictures_patch/BuildPictureDiff.cs | cut -d'"' -f2)
passed=0 failed=0

check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
fresh() { cp -r stubs/game "$scratch/$1"; game=$scratch/$1; }
archive_hash() { sha256sum < "$game/data/picture.lib"; }
key() { echo "$HOME_DIR/.mono/registry/CurrentUser/software/light/$1/values.xml"; }
value() { grep -A1 "name=\"$2\"" "$(key "$1")" | grep -q ">$3<"; }
install() {  # runs the exe in $game, then clicks the message box's OK; each wait is bounded
  cp "$exe" "$game/"
  HOME=$HOME_DIR mono "$game/pictures_patch.exe" & local pid=$! w=
  for _ in $(seq 60); do w=$(xdotool search --name '^OK$' 2>/dev/null | head -1); [ -n "$w" ] && break; sleep 0.5; done
  [ -n "$w" ] && xdotool mousemove --window "$w" 10 10 click 1
  for _ in $(seq 20); do kill -0 $pid 2>/dev/null || break; sleep 0.5; done
  kill $pid 2>/dev/null; wait $pid 2>/dev/null
}
unchanged() { [ "$(archive_hash)" = "$original" ] && [ ! -e "$game/data/picture.lib.original.bak" ] && [ ! -e "$HOME_DIR/.mono/registry" ]; }

HOME_DIR=$scratch/home-install; fresh install; install
check "install patches the archive" '[ "$(archive_hash)" = "$patched  -" ]'
check "install backs up the original" '[ "$(sha256sum < "$game/data/picture.lib.original.bak")" = "$original" ]'
for title in 群青の空を越えて 孮惵偺嬻傪墇偊偰; do
  check "install writes $title" 'value $title InstallDir "$game/" && value $title MessageSpeed 5 && value $title FontFace "ＭＳ ゴシック" && value $title NewFileIndex -1'
done
sed -i '/"MessageSpeed"/{n;s/>5</>9</}' "$(key 群青の空を越えて)"
install
check "second run leaves the patched archive" '[ "$(archive_hash)" = "$patched  -" ]'
check "second run keeps the user's value" 'value 群青の空を越えて MessageSpeed 9'

HOME_DIR=$scratch/home-outside; fresh outside; rm "$game/malie.exe"; install
check "outside the game folder nothing changes" unchanged

HOME_DIR=$scratch/home-nobrand; fresh nobrand; sed -i '/^BRAND/d' "$game/malie.ini"; install
check "no BRAND leaves the archive alone" unchanged

HOME_DIR=$scratch/home-stale; fresh stale; echo old > "$game/data/picture.lib.original.bak"; install
check "a wrong backup stops the install" '[ "$(archive_hash)" = "$original" ] && grep -qx old "$game/data/picture.lib.original.bak"'

HOME_DIR=$scratch/home-other; fresh other; printf s | dd of="$game/data/picture.lib" bs=1 conv=notrunc 2>/dev/null
original=$(archive_hash); install
check "an unsupported archive is left alone" unchanged

rm -rf "$scratch"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
