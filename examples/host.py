#!/usr/bin/env python3
"""Does the browser extension's part: starts the host, sends each JSON message given on the command
line as a frame (4-byte little-endian length + UTF-8 JSON), prints each reply and every event pushed
within WAIT seconds (default 2) after the last reply, then closes stdin.
The host is src/bin/Debug/net10.0/CalveLor unless CALVELOR_HOST names another."""
import os, queue, struct, subprocess, sys, threading

here = os.path.dirname(os.path.abspath(__file__))
host = os.environ.get("CALVELOR_HOST", os.path.join(here, "..", "src", "bin", "Debug", "net10.0", "CalveLor"))
proc = subprocess.Popen([host], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
frames = queue.Queue()


def read_frames():
    while len(header := proc.stdout.read(4)) == 4:
        frames.put(proc.stdout.read(struct.unpack("<I", header)[0]).decode())


threading.Thread(target=read_frames, daemon=True).start()
for message in sys.argv[1:]:
    body = message.encode()
    proc.stdin.write(struct.pack("<I", len(body)) + body)
    proc.stdin.flush()
    while True:  # pushed events may come before the reply
        frame = frames.get(timeout=120)
        print(frame, flush=True)
        if "event" not in frame:
            break
try:
    while True:
        print(frames.get(timeout=float(os.environ.get("WAIT", "2"))), flush=True)
except queue.Empty:
    pass
proc.stdin.close()
sys.exit(proc.wait())
