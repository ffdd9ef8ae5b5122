#!/usr/bin/env python3
"""Writes a small ASTM E57 file for the point cloud jobs and tests: two scans of a room's walls,
floor and ceiling, with colour and intensity, the second scan turned and moved by its pose.

The file follows the E57 standard (ASTM E2807): 1024-byte pages, each ending in the CRC-32C of
the rest (big-endian), a 48-byte file header, one compressed-vector binary section a scan
(section header, then data packets of bit-packed bytestreams) and the XML section last.

    python3 make_e57.py OUT.e57 [POINTS_A_SCAN] [--damage]

--damage spoils one byte of a data page after the checksums are made, for the reader to refuse.
"""
import math
import random
import struct
import sys
import uuid

PAGE = 1024
DATA = PAGE - 4


def crc32c(data):
    table = crc32c.table
    c = 0xFFFFFFFF
    for b in data:
        c = table[(c ^ b) & 0xFF] ^ (c >> 8)
    return c ^ 0xFFFFFFFF


crc32c.table = []
for n in range(256):
    c = n
    for _ in range(8):
        c = (0x82F63B78 ^ (c >> 1)) if c & 1 else c >> 1
    crc32c.table.append(c)


def physical(logical):
    return logical // DATA * PAGE + logical % DATA


class BitPacker:
    """Values of a fixed width, the first in the lowest bits of the first byte."""

    def __init__(self, width):
        self.width, self.acc, self.bits, self.out = width, 0, 0, bytearray()

    def put(self, v):
        self.acc |= v << self.bits
        self.bits += self.width
        while self.bits >= 8:
            self.out.append(self.acc & 0xFF)
            self.acc >>= 8
            self.bits -= 8

    def done(self):
        if self.bits:
            self.out.append(self.acc & 0xFF)
        return bytes(self.out)


def room_points(n, rnd):
    """Points on the six faces of an 8 x 6 x 3 m room, coloured by face, with intensity."""
    colours = [(200, 60, 50), (60, 180, 70), (50, 80, 200), (220, 200, 60), (150, 150, 150), (90, 60, 40)]
    pts = []
    for i in range(n):
        face = i % 6
        u, v = rnd.random(), rnd.random()
        x, y, z = [(0, u * 6, v * 3), (8, u * 6, v * 3), (u * 8, 0, v * 3),
                   (u * 8, 6, v * 3), (u * 8, v * 6, 3), (u * 8, v * 6, 0)][face]
        r, g, b = colours[face]
        pts.append((x, y, z, int(400 + 1600 * v), r, g, b))
    return pts


def scan_section(pts, scaled):
    """The bytestreams of a scan, in the prototype's order, and the prototype's XML."""
    if scaled:
        ints = [[round(p[k] / 0.001) for p in pts] for k in range(3)]
        lo, hi = min(min(a) for a in ints), max(max(a) for a in ints)
        width = (hi - lo).bit_length()
        streams = []
        for a in ints:
            bp = BitPacker(width)
            for v in a:
                bp.put(v - lo)
            streams.append(bp.done())
        proto = "".join(f'<cartesian{c} type="ScaledInteger" minimum="{lo}" maximum="{hi}" scale="0.001" offset="0"/>'
                        for c in "XYZ")
    else:
        streams = [b"".join(struct.pack("<d", p[k]) for p in pts) for k in range(3)]
        proto = "".join(f'<cartesian{c} type="Float"/>' for c in "XYZ")
    for k, (name, hi) in enumerate([("intensity", 2047), ("colorRed", 255), ("colorGreen", 255), ("colorBlue", 255)]):
        bp = BitPacker(hi.bit_length())
        for p in pts:
            bp.put(p[3 + k])
        streams.append(bp.done())
        proto += f'<{name} type="Integer" minimum="0" maximum="{hi}"/>'
    return streams, proto


def packets(streams, count):
    """Data packets of at most about 8 KB, each holding its share of every bytestream (a value may
    start in one packet and end in the next)."""
    total = sum(len(s) for s in streams)
    n = max(1, math.ceil(total / 8000))
    out = bytearray()
    for k in range(n):
        parts = [s[len(s) * k // n: len(s) * (k + 1) // n] for s in streams]
        body = struct.pack("<" + "H" * len(parts), *[len(p) for p in parts]) + b"".join(parts)
        length = 6 + len(body)
        length += -length % 4
        out += struct.pack("<BBHH", 1, 0, length - 1, len(parts)) + body
        out += b"\0" * (length - 6 - len(body))
    return bytes(out)


def xml_text(v):
    return f"{v:.17g}"


def main():
    args = [a for a in sys.argv[1:] if not a.startswith("--")]
    out = args[0]
    count = int(args[1]) if len(args) > 1 else 1500
    rnd = random.Random(57)
    half = math.sqrt(0.5)
    scans = [
        ("Scan 1", room_points(count, rnd), True, (1, 0, 0, 0), (0, 0, 0)),
        # The second scan stands turned a quarter about z and moved: its pose puts it back.
        ("Scan 2", room_points(count, rnd), False, (half, 0, 0, half), (10, 5, 0.5)),
    ]
    logical = bytearray(48)
    children = []
    for name, pts, scaled, rot, move in scans:
        logical += b"\0" * (-len(logical) % 8)
        section_at = len(logical)
        streams, proto = scan_section(pts, scaled)
        data = packets(streams, len(pts))
        head = struct.pack("<B7xQQQ", 1, 32 + len(data), physical(section_at + 32), 0)
        logical += head + data
        pose = ("<pose type=\"Structure\"><rotation type=\"Structure\">"
                + "".join(f'<{k} type="Float">{xml_text(v)}</{k}>' for k, v in zip("wxyz", rot))
                + "</rotation><translation type=\"Structure\">"
                + "".join(f'<{k} type="Float">{xml_text(v)}</{k}>' for k, v in zip("xyz", move))
                + "</translation></pose>")
        children.append(
            f'<vectorChild type="Structure"><guid type="String"><![CDATA[{{{uuid.UUID(int=rnd.getrandbits(128))}}}]]></guid>'
            f'<name type="String"><![CDATA[{name}]]></name>{pose}'
            '<intensityLimits type="Structure"><intensityMinimum type="Integer">0</intensityMinimum>'
            '<intensityMaximum type="Integer">2047</intensityMaximum></intensityLimits>'
            '<colorLimits type="Structure">'
            + "".join(f'<color{c}Minimum type="Integer">0</color{c}Minimum><color{c}Maximum type="Integer">255</color{c}Maximum>'
                      for c in ("Red", "Green", "Blue"))
            + '</colorLimits>'
            f'<points type="CompressedVector" fileOffset="{physical(section_at)}" recordCount="{len(pts)}">'
            f'<prototype type="Structure">{proto}</prototype><codecs type="Vector" allowHeterogeneousChildren="1"/>'
            '</points></vectorChild>')
    xml = ('<?xml version="1.0" encoding="UTF-8"?>\n'
           '<e57Root type="Structure" xmlns="http://www.astm.org/COMMIT/E57/2010-e57-v1.0">'
           '<formatName type="String"><![CDATA[ASTM E57 3D Imaging Data File]]></formatName>'
           f'<guid type="String"><![CDATA[{{{uuid.UUID(int=rnd.getrandbits(128))}}}]]></guid>'
           '<versionMajor type="Integer">1</versionMajor><versionMinor type="Integer">0</versionMinor>'
           '<coordinateMetadata type="String"><![CDATA[EPSG:3844]]></coordinateMetadata>'
           f'<data3D type="Vector" allowHeterogeneousChildren="1">{"".join(children)}</data3D>'
           '<images2D type="Vector" allowHeterogeneousChildren="1"/></e57Root>\n').encode()
    logical += b"\0" * (-len(logical) % 8)
    xml_at = len(logical)
    logical += xml
    logical += b"\0" * (-len(logical) % DATA)
    pages = len(logical) // DATA
    logical[0:48] = b"ASTM-E57" + struct.pack("<IIQQQQ", 1, 0, pages * PAGE, physical(xml_at), len(xml), PAGE)
    file = bytearray()
    for p in range(pages):
        page = bytes(logical[p * DATA:(p + 1) * DATA])
        file += page + struct.pack(">I", crc32c(page))
    if "--damage" in sys.argv:
        file[PAGE + 100] ^= 0x40
    with open(out, "wb") as f:
        f.write(file)
    print(f"{out}: {2 * count} points in 2 scans, {pages} pages of {PAGE} bytes")


if __name__ == "__main__":
    main()
