#!/usr/bin/env python3
# Stand-in for the DalteNo board: plays its bootloader on a pseudo-terminal, so the updater can run without the device.
# Usage: python3 stubs/dalteno_board.py PORT [N [ANSWER]]
#   links the pseudo-terminal at PORT (such as /dev/ttyUSB9), waits for <BL_ENTER>, then answers each block
#   (two bytes of big-endian length L, then L bytes) with 0x11 (OK), or for the first N blocks with 0x22 (CRC error)
#   or with the hex byte ANSWER.
#   Each accepted block is printed as its length and its bytes (length bytes included) in upper-case hex.
import os, select, signal, sys, tty

port = sys.argv[1]
crcErrors = int(sys.argv[2]) if len(sys.argv) > 2 else 0
answer = bytes.fromhex(sys.argv[3]) if len(sys.argv) > 3 else b"\x22"

# keep one descriptor of the slave end open, so the updater may close and reopen the port
master, slave = os.openpty()
tty.setraw(slave)
os.symlink(os.ttyname(slave), port + ".new")
os.replace(port + ".new", port)
signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(0))

# read n bytes; a pause of half a second means the updater has gone, and the next update begins with <BL_ENTER>
def read(n):
    data = b""
    while len(data) < n:
        if not select.select([master], [], [], 0.5)[0]:
            raise TimeoutError
        data += os.read(master, n - len(data))
    return data

try:
    while True:
        try:
            seen = b""
            while not seen.endswith(b"<BL_ENTER>"):
                seen = (seen + read(1))[-10:]
            while True:
                block = read(2)
                block += read(int.from_bytes(block, "big"))
                if crcErrors > 0:
                    crcErrors -= 1
                    os.write(master, answer)
                else:
                    print(len(block) - 2, block.hex().upper(), flush=True)
                    os.write(master, b"\x11")
        except TimeoutError:
            pass
finally:
    os.remove(port)
