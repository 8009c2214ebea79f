#!/usr/bin/env bash
# The install, as the product's installer would lay it out here. Usage: bash stubs/deploy.sh DIR
# Builds the program and the command-manager stand-in into DIR, compiles the native stand-ins,
# writes a blank placeholder assembly for each module of src/ModuleList.cs that DIR lacks, and
# signs every listed module with a code-signing certificate made for this folder. Its root stays
# as DIR/trust/root.crt; the keys are thrown away.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1/trust"
dir=$(cd "$1" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
dotnet build "$here/../src" -o "$dir" -nologo -v q
dotnet build "$here/BriveriaLinkRemoteCmdManager" -o "$dir" -nologo -v q
gcc -shared -fPIC -o "$dir/libDraleBexInterface.so" "$here/DraleBexInterface.c"
gcc -shared -fPIC -o "$dir/libWintrust.so" "$here/Wintrust.c"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Deploy Folder Test Root" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign \
    -keyout "$work/root.key" -out "$dir/trust/root.crt" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=Deploy Folder Code Signing" \
    -keyout "$work/sign.key" -out "$work/sign.csr" 2>/dev/null
printf 'keyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n' > "$work/ext"
openssl x509 -req -days 365 -in "$work/sign.csr" -CA "$dir/trust/root.crt" -CAkey "$work/root.key" \
    -CAserial "$work/root.srl" -CAcreateserial -extfile "$work/ext" -out "$work/sign.crt" 2>/dev/null
: > "$work/empty.cs"
for name in $(grep -o 'new ModuleInfo("[^"]*"' "$here/../src/ModuleList.cs" | cut -d'"' -f2); do
    [ -e "$dir/$name" ] || mcs -target:library -out:"$dir/$name" "$work/empty.cs"
    osslsigncode sign -certs "$work/sign.crt" -key "$work/sign.key" -in "$dir/$name" -out "$work/signed" >/dev/null
    mv "$work/signed" "$dir/$name"
done
echo "Start: WINTRUST_CAFILE=$dir/trust/root.crt MONO_IOMAP=all mono $dir/OnPremiseConnectorService.exe"
