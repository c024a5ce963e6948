#!/usr/bin/env bash
# Builds Cleanup, runs it with mono on folder trees made here, and checks what it leaves behind.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release >/dev/null || { echo "build failed"; exit 1; }
T=$(mktemp -d) h=0123456789abcdef pass=0 fail=0 as=; exe=$T/Cleanup.exe
trap 'chmod -R u+w "$T"; rm -rf "$T"' EXIT; chmod 755 "$T"; cp bin/Release/net48/Cleanup.exe "$exe"
ok() { if eval "$2"; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; fi; }
run() { $as mono "$exe" "$@" >/dev/null 2>&1; echo $?; }
# mk ROOT APP: two package folders, a plain folder, a sibling with a 17-digit hash, and both JSON files
mk() { local d=$1/$2; local p="$d/native/Torlerel/Atom Extension"
  mkdir -p "$d/$2-one-$h/x" "$d/$2-two-$h" "$d/other" "$d/$2-one-${h}2" "$p"
  printf '{"packages":{"a":{"contentPath":"%s"},"b":{"contentPath":"%s"},"c":{"contentPath":"other"}},"v":1}' \
    "$2-one-$h" "$(echo "$2-two-$h" | tr a-z A-Z)" >"$d/packages.json"
  printf '{"packages":[{"path":"%s"},{"path":"%s"},{"path":"%s"}]}' "$d/$2-one-$h/x" "$d/$2-one-${h}2/x" "$d/other/x" >"$p/preferences.json"; }

R=$T/job; mk "$R" after-effects; mk "$R" premiere-pro
ok "job: exit 0" '[ "$(run "$R")" = 0 ]'
for a in after-effects premiere-pro; do d=$R/$a
  ok "$a: package folders removed, others kept" '[ ! -e "$d/$a-one-$h" ] && [ ! -e "$d/$a-two-$h" ] && [ -d "$d/other" ] && [ -d "$d/$a-one-${h}2" ]'
  ok "$a: packages.json entries dropped" '[ "$(cat "$d/packages.json")" = "{\"packages\":{\"c\":{\"contentPath\":\"other\"}},\"v\":1}" ]'
  ok "$a: preferences.json entries dropped" '[ "$(cat "$d/native/Torlerel/Atom Extension/preferences.json")" = "{\"packages\":[{\"path\":\"$d/$a-one-${h}2/x\"},{\"path\":\"$d/other/x\"}]}" ]'
done
ok "no argument: exit 2" '[ "$(run)" = 2 ]'
# Either fault (a linked package folder; a packages.json over 8 MiB, though under the serializer's
# character limit) stops the run before anything is deleted or written.
for c in link big; do R=$T/$c d=$T/$c/after-effects; mk "$R" after-effects
  if [ $c = link ]; then ln -s "$d/other" "$d/after-effects-ln-$h"
  else { printf '{"p":"'; yes é | head -n 4200000 | tr -d '\n'; printf '",'; tail -c +2 "$d/packages.json"; } >"$T/p"; mv "$T/p" "$d/packages.json"; fi
  cp -r "$R" "$T/$c.before"
  ok "$c: exit 1, nothing changed" '[ "$(run "$R")" = 1 ] && diff -r "$T/$c.before" "$R" >/dev/null'
done
# A preferences folder it can't write to stops the run before a package folder is deleted;
# root ignores the folder's mode, so then the run is made as nobody.
R=$T/ro d=$T/ro/after-effects; mk "$R" after-effects; chmod 555 "$d/native/Torlerel/Atom Extension"
[ "$(id -u)" = 0 ] && chown -R nobody "$R" && as="setpriv --reuid=nobody --regid=nogroup --clear-groups"
ok "ro: exit 1, package folders kept" '[ "$(run "$R")" = 1 ] && [ -d "$d/after-effects-one-$h" ]'
echo "$pass passed, $fail failed"
[ $fail = 0 ]
