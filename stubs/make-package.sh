#!/bin/sh
# Makes the stand-in package in folder $1: the launcher built with the stand-in signing key, the
# kernel32 stand-in and the rest of stubs/, and a server-manifest.json signed with that key.
# Run again on the same folder, it signs whatever the folder then holds.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
cd "$1"
mcs -nowarn:649 -out:ServerConsole.exe -r:System.Web.Extensions "$stubs/../src/ServerConsole.cs" "$stubs/ServerSigning.cs"
gcc -shared -fPIC -O2 -I/usr/include/mono-2.0 -o kernel32.so "$stubs/kernel32.c"
mkdir -p python
cp "$stubs/server_bootstrap.py" .
cp "$stubs/python.exe" python/
echo '<configuration><dllmap dll="kernel32.dll" target="kernel32.so"/></configuration>' > ServerConsole.exe.config
payload=$(find . -type f ! -name server-manifest.json | sort | while read -r f; do
    printf '"%s":"%s",' "${f#./}" "$(sha256sum "$f" | cut -d' ' -f1)"; done)
printf '{%s}' "${payload%,}" > payload.tmp
printf '{"payload":"%s","signature":"%s"}\n' "$(base64 -w0 payload.tmp)" \
    "$(openssl dgst -sha256 -sign "$stubs/signing-key.pem" payload.tmp | base64 -w0)" > server-manifest.json
rm payload.tmp
