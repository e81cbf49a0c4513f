#!/usr/bin/env python3
"""Stand-in for a JPIP server (ITU-T T.808), for tests and tries only; it never leaves loopback.

It serves the JPEG 2000 codestream files given on the command line as JPP-streams over HTTP on
127.0.0.1. A request for .../NAME serves the file whose name without extension is NAME (the last
path segment, e.g. a SOP Instance UID), else the first file. Every request, whatever its view
window (fsiz/rsiz/roff/len), gets the whole image: the main header data-bin, the tile header
data-bin and every precinct data-bin, then an EOR message with reason 1 (image done), and a
JPIP-cnew header giving a channel id.

Limits: one tile, no precinct partition (one precinct per resolution), and the codestream must
have SOP markers before its packets (opj_compress -SOP), which is how packets are found.

Usage: python3 jpip_server.py PORT FILE.j2k [FILE.j2k ...]   (PORT 0 picks a free port; the
port in use is printed on the first line of stdout)
"""
import http.server
import os
import struct
import sys


def vbas(v):
    out = [v & 0x7F]
    v >>= 7
    while v:
        out.append(0x80 | (v & 0x7F))
        v >>= 7
    return bytes(reversed(out))


def bin_id(ident, last):
    """Bin-id VBAS: class and CSn VBAS follow (indicator 3), completeness bit, then the id."""
    n = 1
    while ident >= 1 << (7 * n - 3):
        n += 1
    v = ((3 << 1) | (1 if last else 0)) << (7 * n - 3) | ident
    return bytes(((v >> 7 * (n - 1 - i)) & 0x7F) | (0x80 if i < n - 1 else 0) for i in range(n))


def message(klass, ident, data):
    return bin_id(ident, True) + vbas(klass) + vbas(0) + vbas(0) + vbas(len(data)) + data


def jpp_stream(cs):
    """Splits a single-tile codestream into data-bins and returns the whole JPP-stream."""
    pos, siz, cod = 2, None, None
    while cs[pos:pos + 2] != b"\xff\x90":
        marker, length = cs[pos + 1], struct.unpack(">H", cs[pos + 2:pos + 4])[0]
        body = cs[pos + 4:pos + 2 + length]
        if marker == 0x51:
            siz = body
        elif marker == 0x52:
            cod = body
        pos += 2 + length
    main_header = cs[:pos]
    csiz = struct.unpack(">H", siz[34:36])[0]
    scod, progression, layers, levels = cod[0], cod[1], struct.unpack(">H", cod[2:4])[0], cod[5]
    if scod & 1:
        raise SystemExit("precinct partitions are not supported")
    psot = struct.unpack(">I", cs[pos + 6:pos + 10])[0]
    end = pos + psot if psot else len(cs) - 2
    sod = cs.index(b"\xff\x93", pos + 12)
    tile_header = cs[pos + 12:sod]
    data = cs[sod + 2:end]
    starts = []
    i = data.find(b"\xff\x91")
    while i >= 0:
        starts.append(i)
        i = data.find(b"\xff\x91", i + 6)
    packets = [data[s + 6:e] for s, e in zip(starts, starts[1:] + [len(data)])]
    L, R, C = range(layers), range(levels + 1), range(csiz)
    order = {0: [(l, r, c) for l in L for r in R for c in C],
             1: [(l, r, c) for r in R for l in L for c in C],
             2: [(l, r, c) for r in R for c in C for l in L],
             3: [(l, r, c) for c in C for r in R for l in L],
             4: [(l, r, c) for c in C for r in R for l in L]}[progression]
    bins = {}
    for (l, r, c), packet in zip(order, packets):
        bins[c + r * csiz] = bins.get(c + r * csiz, b"") + packet
    out = message(6, 0, main_header) + message(2, 0, tile_header)
    for ident in sorted(bins):
        out += message(0, ident, bins[ident])
    return out + b"\x00\x01" + vbas(0)


def main():
    port = int(sys.argv[1])
    streams = {}
    for f in sys.argv[2:]:
        with open(f, "rb") as fh:
            streams[os.path.splitext(os.path.basename(f))[0]] = jpp_stream(fh.read())
    first = next(iter(streams.values()))

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            name = self.path.split("?")[0].rstrip("/").split("/")[-1]
            body = streams.get(name, first)
            self.send_response(200)
            self.send_header("Content-Type", "image/jpp-stream")
            self.send_header("JPIP-cnew", "cid=stub1,transport=http")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, fmt, *args):
            sys.stderr.write("jpip-server: " + (fmt % args) + "\n")

    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
