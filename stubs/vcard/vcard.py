# Stand-in for a smart card: plugs into vsmartcard's virtual reader (vpcd, inside pcscd) and
# presents the ATR it is given; every APDU gets status 6D00 (instruction not supported).
# Stopping the process shows in pcscd as card removal.
# Usage: python3 vcard.py ATRHEX [PORT [HOST]]   (defaults 35963 = "Virtual PCD 00 00", 127.0.0.1)
import socket
import struct
import sys
import time


def main():
    atr = bytes.fromhex(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 35963
    host = sys.argv[3] if len(sys.argv) > 3 else "127.0.0.1"
    while True:
        try:
            sock = socket.create_connection((host, port))
            break
        except OSError:
            time.sleep(0.2)  # pcscd may still be loading the driver
    f = sock.makefile("rwb")
    while True:
        head = f.read(2)
        if len(head) < 2:
            return
        msg = f.read(struct.unpack(">H", head)[0])
        if len(msg) == 1:
            if msg[0] != 4:  # 0 power off, 1 power on, 2 reset: nothing to answer
                continue
            reply = atr
        else:
            reply = b"\x6d\x00"
        f.write(struct.pack(">H", len(reply)) + reply)
        f.flush()


if __name__ == "__main__":
    main()
