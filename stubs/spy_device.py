#!/usr/bin/env python3
"""Stand-in for the spy device (an MP500-class tester): sends a recorded trace to CallaFen's TCP port.
Usage: spy_device.py <host> <port> <traceFile>"""
import socket, sys, time

for _ in range(600):  # CallaFen listens once it has started: try for a minute
    try:
        sock = socket.create_connection((sys.argv[1], int(sys.argv[2])))
        break
    except OSError:
        time.sleep(0.1)
sock.sendall(open(sys.argv[3], "rb").read())
sock.close()
