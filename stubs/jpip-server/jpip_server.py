#!/usr/bin/env python3
"""Stand-in for a JPIP server (ITU-T T.808), for tests and tries only; it never leaves loopback.

It serves the JPEG 2000 codestream files given on the command line as JPP-streams over HTTP on
127.0.0.1. The target is the request's target field, else the last path segment (e.g. a SOP
Instance UID), and names the file whose name without extension it is; an unknown target gets 404.
A request must ask for type=jpp-stream (else 400) unless it names a channel (cid) made by an
earlier cnew=http request, whose target and type it then takes (an unknown cid gets 400).
A channel remembers what it has sent and sends only the rest; a request without one starts
afresh. tid is answered with JPIP-tid. A target holds one codestream, so a stream other than 0
(absent means 0; T.808 counts codestreams from 0) gets 404 too.

The view window: fsiz picks the smallest resolution at least that large (round-up; all of them
when fsiz is absent), an empty rsiz/roff region takes no precinct data; len caps the response's
message bytes. Data goes out as main header, tile header, then layer by layer each precinct's
packet (resolution, then component), a data-bin cut where len runs out. An EOR message ends the
response: 1 when the channel (or the request) has all of the image, 2 when it has the window,
4 when len ran out.

Limits: one tile, no precinct partition (one precinct per resolution), and the codestream must
have SOP markers before its packets (opj_compress -SOP), which is how packets are found.

Usage: python3 jpip_server.py PORT FILE.j2k [FILE.j2k ...]   (PORT 0 picks a free port; the
port in use is printed on the first line of stdout)
"""
import http.server
import os
import struct
import sys
import threading
import urllib.parse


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


def message(klass, ident, offset, data, last):
    return bin_id(ident, last) + vbas(klass) + vbas(0) + vbas(offset) + vbas(len(data)) + data


class Target:
    """A single-tile codestream split into data-bins, and the order its pieces are sent in."""

    def __init__(self, cs):
        pos, siz, cod = 2, None, None
        while cs[pos:pos + 2] != b"\xff\x90":
            marker, length = cs[pos + 1], struct.unpack(">H", cs[pos + 2:pos + 4])[0]
            body = cs[pos + 4:pos + 2 + length]
            if marker == 0x51:
                siz = body
            elif marker == 0x52:
                cod = body
            pos += 2 + length
        xsiz, ysiz, xosiz, yosiz = struct.unpack(">IIII", siz[2:18])
        csiz = struct.unpack(">H", siz[34:36])[0]
        scod, progression, layers, levels = cod[0], cod[1], struct.unpack(">H", cod[2:4])[0], cod[5]
        if scod & 1:
            raise SystemExit("precinct partitions are not supported")
        psot = struct.unpack(">I", cs[pos + 6:pos + 10])[0]
        end = pos + psot if psot else len(cs) - 2
        sod = cs.index(b"\xff\x93", pos + 12)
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
        packet = dict(zip(order, packets))
        # bins: (class, id) -> bytes; pieces: (class, id, start, end, resolution or -1), in order.
        self.bins = {(6, 0): cs[:pos], (2, 0): cs[pos + 12:sod]}
        self.pieces = [(6, 0, 0, pos, -1), (2, 0, 0, sod - pos - 12, -1)]
        for l, r, c in sorted(packet):
            key = (0, c + r * csiz)
            bin_ = self.bins.get(key, b"")
            self.pieces.append(key + (len(bin_), len(bin_) + len(packet[(l, r, c)]), r))
            self.bins[key] = bin_ + packet[(l, r, c)]
        self.levels, self.extent = levels, (xsiz, ysiz, xosiz, yosiz)

    def size(self, d):
        """The image size with d resolution levels discarded."""
        xsiz, ysiz, xosiz, yosiz = self.extent
        return -(-xsiz >> d) + (-xosiz >> d), -(-ysiz >> d) + (-yosiz >> d)

    def resolutions(self, query):
        """The highest resolution and whether the region is empty, from fsiz/rsiz/roff."""
        if "fsiz" not in query:
            return self.levels, False
        fx, fy = (int(v) for v in query["fsiz"].split(",")[:2])
        d = next((d for d in range(self.levels, -1, -1) if self.size(d)[0] >= fx and self.size(d)[1] >= fy), 0)
        ox, oy = (int(v) for v in query.get("roff", "0,0").split(","))
        rx, ry = (int(v) for v in query.get("rsiz", f"{fx},{fy}").split(","))
        return self.levels - d, min(rx, fx - ox) <= 0 or min(ry, fy - oy) <= 0

    def respond(self, query, sent):
        """The JPP-stream for the view window, updating sent ((class, id) -> bytes sent)."""
        top, empty = self.resolutions(query)
        budget = int(query["len"]) if "len" in query else None
        out, reason = b"", 2
        for klass, ident, start, end, r in self.pieces:
            offset = sent.get((klass, ident), 0)
            if r > top or (r >= 0 and empty) or offset >= end:
                continue
            body = self.bins[(klass, ident)][offset:end]
            if budget is not None:
                head = len(message(klass, ident, offset, body, True)) - len(body)
                body = body[:max(0, budget - len(out) - head)]
            if body:
                last = offset + len(body) == len(self.bins[(klass, ident)])
                out += message(klass, ident, offset, body, last)
                sent[(klass, ident)] = offset + len(body)
            if offset + len(body) < end:
                reason = 4
                break
        if reason == 2 and all(sent.get(key, 0) == len(b) for key, b in self.bins.items()):
            reason = 1
        return out + b"\x00" + bytes([reason]) + vbas(0)


def main():
    port = int(sys.argv[1])
    targets = {}
    for f in sys.argv[2:]:
        with open(f, "rb") as fh:
            targets[os.path.splitext(os.path.basename(f))[0]] = Target(fh.read())
    channels, lock = {}, threading.Lock()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            path, _, fields = self.path.partition("?")
            query = dict(urllib.parse.parse_qsl(fields))
            with lock:
                if "cid" in query:
                    if query["cid"] not in channels:
                        return self.send_error(400, "unknown channel " + query["cid"])
                    name, sent = channels[query["cid"]]
                else:
                    if "jpp-stream" not in (t.split(";")[0] for t in query.get("type", "").split(",")):
                        return self.send_error(400, "type=jpp-stream is required")
                    name, sent = query.get("target", path.rstrip("/").split("/")[-1]), {}
                if name not in targets:
                    return self.send_error(404, "no target " + name)
                if query.get("stream", "0") != "0":
                    return self.send_error(404, "no stream " + query["stream"] + " in " + name)
                cid = None
                if "http" in query.get("cnew", "").split(","):
                    cid = "C%d" % (len(channels) + 1)
                    channels[cid] = (name, sent)
                body = targets[name].respond(query, sent)
            self.send_response(200)
            self.send_header("Content-Type", "image/jpp-stream")
            if cid:
                self.send_header("JPIP-cnew", f"cid={cid},path={name},transport=http")
            if "tid" in query:
                self.send_header("JPIP-tid", name)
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
