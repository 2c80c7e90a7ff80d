#!/usr/bin/env python3
"""Stand-in for the CDG, the Zigbee concentrator of the station, with its panels and printers (a device).

Makes a pseudo-terminal and links it at the hub's Port (first argument, /tmp/cdg0 by default).
Each line typed as `PCC001 ;VE;...` goes to the hub as a frame of that pcc. Every frame the hub
sends is printed; print and receipt lines (payloads starting with bytes 1 to 4) are ACKed, and a
command is answered with the reply that the replies file (second argument, replies.txt beside this
file by default) gives for the start of the command.
"""
import os
import pty
import select
import sys
import time
import tty

DLE, STX, ETX = 0x10, 0x02, 0x03


def encode(pcc, consecutive, payload):
    body = pcc.encode("latin-1") + bytes([consecutive, len(payload)]) + payload
    checksum = 0
    for b in body:
        checksum ^= b
    body += bytes([checksum])
    return bytes([DLE, STX]) + body.replace(bytes([DLE]), bytes([DLE, DLE])) + bytes([DLE, ETX])


class Decoder:
    """Takes the bytes the hub writes and gives back each whole frame as (pcc, consecutive, payload)."""

    def __init__(self):
        self.body = None
        self.dle = False

    def feed(self, data):
        for b in data:
            if self.dle:
                self.dle = False
                if b == STX:
                    self.body = bytearray()
                elif b == ETX and self.body is not None:
                    body, self.body = self.body, None
                    if len(body) >= 9:
                        yield body[:6].decode("latin-1"), body[6], bytes(body[8:8 + body[7]])
                elif b == DLE and self.body is not None:
                    self.body.append(DLE)
            elif b == DLE:
                self.dle = True
            elif self.body is not None:
                self.body.append(b)


def load_replies(path):
    replies = []
    if os.path.exists(path):
        for line in open(path, encoding="latin-1"):
            line = line.strip()
            if line and not line.startswith("#"):
                start, _, reply = line.partition(" ")
                replies.append((start, reply.strip()))
    return sorted(replies, key=lambda r: -len(r[0]))


def main():
    link = sys.argv[1] if len(sys.argv) > 1 else "/tmp/cdg0"
    replies_path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "replies.txt")
    replies = load_replies(replies_path)
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("CDG en %s (%s). Escriba tramas como: PCC001 ;VE;..." % (link, os.ttyname(slave)), flush=True)
    decoder = Decoder()
    counters = {}
    inputs = [sys.stdin, master]
    while True:
        ready, _, _ = select.select(inputs, [], [])
        if sys.stdin in ready:
            line = sys.stdin.readline()
            if not line:
                inputs.remove(sys.stdin)
            elif line.strip():
                pcc, _, payload = line.strip().partition(" ")
                counters[pcc] = counters.get(pcc, 0) % 255 + 1
                os.write(master, encode(pcc, counters[pcc], payload.strip().encode("latin-1")))
        if master in ready:
            for pcc, consecutive, payload in decoder.feed(os.read(master, 4096)):
                text = payload.decode("latin-1")
                print("%s <- %s" % (pcc, text.encode("unicode_escape").decode()), flush=True)
                answer = None
                if payload[:1] in (b"\x01", b"\x02", b"\x03", b"\x04"):
                    answer = "ACK"
                else:
                    answer = next((reply for start, reply in replies if text.startswith(start)), None)
                if answer:
                    time.sleep(0.05)
                    os.write(master, encode(pcc, consecutive, answer.encode("latin-1")))
                    print("%s -> %s" % (pcc, answer), flush=True)


if __name__ == "__main__":
    main()
