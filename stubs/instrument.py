#!/usr/bin/env python3
# Stand-in for the instrument on its serial cable. It opens a pseudo-terminal and links it in the
# working directory under the name given on the command line (COM3 when none), answers the probe
# "@T #" with one manifest line that holds the marker the agent looks for, and echoes every other
# command, up to and including its '#', back unchanged. It runs until it is stopped.
import os
import sys
import tty

name = sys.argv[1] if len(sys.argv) > 1 else "COM3"
master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(name):
    os.remove(name)
os.symlink(os.ttyname(slave), name)

pending = b""
while True:
    pending += os.read(master, 1024)
    while b"#" in pending:
        command, _, pending = pending.partition(b"#")
        command += b"#"
        os.write(master, b"SEACRAFT manifest: instrument stand-in\r\n" if command == b"@T #" else command)
