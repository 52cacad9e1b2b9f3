#!/usr/bin/env python3
# Stand-in for the PCX processor board on the serial line: not the real board.
# Usage: pcx.py PATH VERSION. Links PATH to a raw pseudo-terminal and answers each
# "V" line (ended by CR or LF) with VERSION and CR LF, until it is stopped.
import os
import re
import signal
import sys
import tty

path, version = sys.argv[1], sys.argv[2]
master, slave = os.openpty()
tty.setraw(slave)
os.symlink(os.ttyname(slave), path)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    pending = b""
    while True:
        pending += os.read(master, 4096)
        *lines, pending = re.split(rb"[\r\n]", pending)
        for line in lines:
            if line.strip() == b"V":
                os.write(master, version.encode() + b"\r\n")
finally:
    os.remove(path)
