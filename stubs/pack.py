#!/usr/bin/env python3
"""Stand-in for the QR Order release's packing step.

pack.py PROGRAM RELEASE_DIR OUT: writes OUT, a copy of the built PROGRAM with the release's files
and PROGRAM itself (as Uninstall.exe) appended in the format that src/Payload.cs reads: the
gzip-compressed files one after another, the UTF-8 index (path, stored size, plain size and
lowercase SHA-256, tab-separated, one line a file), then int64 LE index length, int64 LE payload
start and "QROSETP1". A C# source in the release is built with mcs into the .exe of its name.
"""
import gzip, hashlib, os, struct, subprocess, sys, tempfile

program, release, out = sys.argv[1:4]
files = []
with tempfile.TemporaryDirectory() as built:
    for folder, _, names in sorted(os.walk(release)):
        for name in sorted(names):
            full = os.path.join(folder, name)
            rel = os.path.relpath(full, release).replace(os.sep, "/")
            if name.endswith(".cs"):
                exe = os.path.join(built, name[:-3] + ".exe")
                subprocess.run(["mcs", "-nologo", "-out:" + exe, full], check=True)
                full, rel = exe, rel[:-3] + ".exe"
            with open(full, "rb") as f:
                files.append((rel, f.read()))
with open(program, "rb") as f:
    exe = f.read()
files.append(("Uninstall.exe", exe))

index = b""
with open(out, "wb") as f:
    f.write(exe)
    start = f.tell()
    for rel, data in files:
        packed = gzip.compress(data)
        f.write(packed)
        index += ("%s\t%d\t%d\t%s\n" % (rel, len(packed), len(data), hashlib.sha256(data).hexdigest())).encode("utf-8")
    f.write(index)
    f.write(struct.pack("<qq", len(index), start) + b"QROSETP1")
