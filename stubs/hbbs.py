#!/usr/bin/env python3
"""Stand-in for the RustDesk rendezvous server (hbbs), for running and testing the program here.

It is not hbbs. It answers only the online query that the program sends, on 127.0.0.1:
one framed RendezvousMessage per connection carrying an OnlineRequest (field 23: the asking
ID in field 1, each peer in a repeated field 2), answered with a framed RendezvousMessage
carrying an OnlineResponse (field 24, its field 1 a bit set: bit i, 0x80 >> i % 8 of byte
i / 8, is set when peer i is in the online set, compared without regard to case).

Framing: a little-endian header of 1 to 4 bytes whose two low bits give its length less one;
the rest of it is the message length.

  python3 stubs/hbbs.py --port N --online ID,ID,...

--port 0 picks a free port; the first line printed is "port N".
"""
import argparse
import socketserver


def read_varint(b, i):
    v = shift = 0
    while True:
        x = b[i]
        i += 1
        v |= (x & 0x7F) << shift
        if not x & 0x80:
            return v, i
        shift += 7


def varint(v):
    out = bytearray()
    while v >= 0x80:
        out.append(v & 0x7F | 0x80)
        v >>= 7
    out.append(v)
    return bytes(out)


def fields(b):
    """Yields (field number, bytes) for each length-delimited field; skips the other wire types."""
    i = 0
    while i < len(b):
        tag, i = read_varint(b, i)
        kind = tag & 7
        if kind == 0:
            _, i = read_varint(b, i)
        elif kind == 1:
            i += 8
        elif kind == 5:
            i += 4
        elif kind == 2:
            n, i = read_varint(b, i)
            yield tag >> 3, b[i:i + n]
            i += n
        else:
            raise ValueError("unsupported wire type")


def field(number, data):
    return varint(number << 3 | 2) + varint(len(data)) + data


def frame(data):
    n = len(data)
    size = 1 if n <= 0x3F else 2 if n <= 0x3FFF else 3 if n <= 0x3FFFFF else 4
    return ((n << 2) | (size - 1)).to_bytes(size, "little") + data


class Handler(socketserver.BaseRequestHandler):
    online = set()

    def read(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def handle(self):
        try:
            first = self.read(1)
            head = first + self.read(first[0] & 3)
            message = self.read(int.from_bytes(head, "little") >> 2)
        except EOFError:
            return
        request = next((d for f, d in fields(message) if f == 23), None)
        if request is None:
            return
        peers = [d.decode("utf-8") for f, d in fields(request) if f == 2]
        states = bytearray((len(peers) + 7) // 8)
        for i, peer in enumerate(peers):
            if peer.lower() in self.online:
                states[i // 8] |= 0x80 >> i % 8
        print(f"hbbs stub: asked {len(peers)} peers", flush=True)
        self.request.sendall(frame(field(24, field(1, bytes(states)))))


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the RustDesk rendezvous server's online query")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--online", default="")
    a = ap.parse_args()
    Handler.online = {p.strip().lower() for p in a.online.split(",") if p.strip()}
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", a.port), Handler)
    print(f"port {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
