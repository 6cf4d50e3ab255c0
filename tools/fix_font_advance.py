#!/usr/bin/env python3
"""Gives every glyph of the SpriteFont .xnb files the same advance (the widest glyph's width).

MonoGame's content builder here writes each glyph's advance as its bitmap width with no side
bearings, which leaves the space one pixel wide; the placeholder fonts are monospaced (DejaVu Sans
Mono), as the game expects. Each glyph is centred in that advance. The font's kerning list (one
Vector3 per character: left bearing, width, right bearing) sits just before the default character
(a flag byte and one ASCII byte) at the end of the uncompressed file.
Usage: python3 tools/fix_font_advance.py Content/Fonts/*.xnb"""
import struct, sys

for path in sys.argv[1:]:
    data = bytearray(open(path, 'rb').read())
    if b'SpriteFontReader' not in data[:200]:
        continue
    end = len(data) - 2
    count = None
    for n in range(1, 2000):  # find the list length that stands right before its n entries
        start = end - n * 12
        if struct.unpack_from('<i', data, start - 4)[0] == n:
            count = n
            break
    start = end - count * 12
    glyphs = [list(struct.unpack_from('<3f', data, start + i * 12)) for i in range(count)]
    advance = max(g[1] for g in glyphs)
    for i, (_, width, _) in enumerate(glyphs):
        left = float(int((advance - width) / 2))
        struct.pack_into('<3f', data, start + i * 12, left, width, advance - width - left)
    open(path, 'wb').write(data)
    print(path, count, 'glyphs, advance', advance)
