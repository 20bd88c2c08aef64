#!/usr/bin/env python3
"""Stand-in for the spy manager: reads CallaFen's pipe into a file and lists its records.
On Linux, .NET's pipe named X is the Unix socket CoreFxPipe_X in the temp folder.
Usage: spy_manager.py <pipeName> <outFile>"""
import os, socket, struct, sys, tempfile, time

path = os.path.join(tempfile.gettempdir(), "CoreFxPipe_" + sys.argv[1])
sock = socket.socket(socket.AF_UNIX)
for _ in range(600):  # the program may still be starting: try for a minute
    try:
        sock.connect(path)
        break
    except OSError:
        time.sleep(0.1)
data = b""
while chunk := sock.recv(65536):
    data += chunk
open(sys.argv[2], "wb").write(data)
i = 0
while i + 5 <= len(data):  # a record: one byte of type, a little-endian Int32 size, the payload
    kind, size = struct.unpack_from("<Bi", data, i)
    print(f"record type {kind}, {size} bytes: {data[i + 5:i + 5 + min(size, 16)].hex()}")
    i += 5 + size
