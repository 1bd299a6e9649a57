#!/bin/bash
# Builds the product launcher, makes the stand-in package (stubs/make-package.sh) and runs both
# jobs in it: --verify-package and its refusals, then starting the server.
cd "$(dirname "$0")/.." || exit 1
export MONO_IOMAP=all
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0 failed=0
# check NAME COMMAND...: passes when the command does; on failure shows the last run.
check() {
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1: exit $status, output: $out"; fi
}
ended() { [ "$status" = "$1" ] && [[ $out == *"$2"* ]]; }
run() { out=$(mono "$work/$1/ServerConsole.exe" "${@:2}" 2>&1); status=$?; }
# A copy of the signed package, to change without touching the original.
copy() { rm -rf "$work/copy"; cp -a "$work/package" "$work/copy"; }
dotnet build -nologo -v q -o "$work/product" || exit 1
mkdir -p "$work/package/data"
echo data > "$work/package/data/file"
sh stubs/make-package.sh "$work/package" || exit 1

run package --verify-package
check "verify-package" ended 0 "PASS: signed"
copy; echo changed >> "$work/copy/data/file"; run copy --verify-package
check "changed file" ended 1 "Package file changed: data/file."
copy; rm "$work/copy/data/file"; run copy --verify-package
check "missing file" ended 1 "Package file missing: data/file"
copy; mv "$work/copy/data" "$work/copy/elsewhere"; ln -s elsewhere "$work/copy/data"; run copy --verify-package
check "file under a linked folder" ended 1 "Redirected package file: data/file"
copy; touch "$work/copy/data/a..b"; sh stubs/make-package.sh "$work/copy"; run copy --verify-package
check "name with .." ended 1 "Invalid package path."
copy; manifest=$(cat "$work/copy/server-manifest.json")
printf '{"payload":"%s",%s' "$(printf '{}' | base64 -w0)" "${manifest#*,}" > "$work/copy/server-manifest.json"
run copy --verify-package
check "payload changed after signing" ended 1 "Package signature invalid"
copy; cp "$work/product/ServerConsole.exe" "$work/copy/"; run copy --verify-package
check "product build, maker's key" ended 1 "Package signature invalid"

mkdir "$work/tmp"
TMPDIR="$work/tmp" run package one "two words" 'a\"b' 'C:\d\'
check "start prints exactly the arguments" [ "$status:$out" = "0:$(printf '%s\n' one "two words" 'a\"b' 'C:\d\')" ]
check "gate file removed" [ -z "$(ls -A "$work/tmp")" ]
run package --stand-in-exit 3
check "server's exit status" ended 3 "--stand-in-exit"
run package --stand-in-leave-child
# Gone, or a zombie that no parent is left to reap.
gone() { [ ! -e "/proc/$1" ] || grep -q 'State:.*Z' "/proc/$1/status"; }
check "left child killed" eval 'ended 0 "child " && gone "${out##*child }"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
