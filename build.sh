#!/bin/sh
# Builds launcher.exe, uninstall.exe, payload.zip and setup.exe into build/ with Mono's mcs, and the
# stand-ins of stubs/ that need building (see README.md).
set -e
cd "$(dirname "$0")"
rm -rf build && mkdir -p build/stubs build/payload/runtime
forms="-target:winexe -r:System.Windows.Forms.dll"
setup="$forms -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll -resource:src/extensions.txt,extensions.txt"

mcs $forms -out:build/launcher.exe src/launcher.cs
mcs $setup -out:build/uninstall.exe src/Setup.cs

gcc -shared -fPIC -o build/stubs/libuser32.so stubs/user32.c
gcc -shared -fPIC -o build/stubs/libshell32.so stubs/shell32.c
mcs -out:build/payload/runtime/pythonw.exe stubs/pythonw.cs
mcs -out:build/stubs/certutil-store.exe stubs/certutil.cs
cp build/launcher.exe build/uninstall.exe src/icon.ico stubs/app.pyw build/payload/
(cd stubs && zip -q -X ../build/payload/RangerConverter.msix AppxManifest.xml)
openssl req -x509 -newkey rsa:2048 -nodes -keyout build/stubs/RangerConverter.key -subj "/CN=Ranger 3D" \
	-days 3650 -outform DER -out build/payload/RangerConverter.cer 2>/dev/null
(cd build/payload && zip -q -X -D -r ../payload.zip .)

mcs $setup -resource:build/payload.zip,payload.zip -out:build/setup.exe src/Setup.cs
