#!/usr/bin/env python3
"""Writes the tile map Content/Art/TileMaps/World.xnb (read by THTileMapReader) from a short
description, tools/world.json by default.

Description: tile set name and size in tiles; per group (Outside, Inside, Breach: THWorldLayerType
names) its size in tiles, the tile rectangles that are solid, the rooms (tile rectangles, group
'Rooms') and the objects (pixel rectangles, group 'Objects') with their THMapObjectType name and
string properties, and any further object groups the map reads ('objectGroups': group name ->
objects, e.g. Doors, Parallax). All coordinates are relative to the top-left room screen: the map gets a solid
margin of 'marginScreens' screens (27 x 15 tiles each) on every side, since the automap probes the
tiles just outside each room and room seeds assume rooms on the 432 x 240 screen grid. Solid cells get square collision (FLAG_COLLISION) and tile 'tile' on the FG
render layer; all other cells are empty. Object ids are numbered from 1 in file order.
Layout (src/THTileMap.cs, THTileMapGroup.cs, THTileLayer.cs, THMapObject.cs, THProperties.cs):
an XNB file with one object of reader 'WelveRex.THTileMapReader, WelveRex' whose payload is an
Int32 length followed by the map block, all little-endian, strings as BinaryWriter writes them.
Usage: python3 tools/make_world.py [description.json] [Content dir]
"""
import json, os, struct, sys

# Enum values the map stores (src/THMapObjectType.cs, THRenderLayer.cs, THRenderType.cs, THTileFlags.cs)
MAP_OBJECT_TYPES = ["Generic", "ForceField", "ApocalypseUrn", "Item", "NPC", "SavePoint", "PasscodeAction",
                    "Damageable", "DamageTrigger", "Lattice", "ExteriorDoor", "RoomAction", "GlitchableTile",
                    "Boss", "TileNPC", "BreachPortal", "ParticleObject", "TriggerRegion", "GenericRegion",
                    "RoomTransition", "UdugDoor"]
RENDER_LAYER_FG = 9
RENDER_TYPE_ALPHA = 0
FLAG_COLLISION = 1 << 2
SHAPE_SQUARE = 0
EMPTY_TILE = 0xFFFFFFFF
TILE = 16
SCREEN_W, SCREEN_H = 27, 15     # one 432 x 240 screen in tiles


def s(text):
    b = text.encode("utf-8")
    out = bytearray()
    n = len(b)
    while True:
        byte = n & 0x7F
        n >>= 7
        out.append(byte | (0x80 if n else 0))
        if not n:
            break
    return bytes(out) + b


def i32(v):
    return struct.pack("<i", v)


def u32(v):
    return struct.pack("<I", v)


def f32(v):
    return struct.pack("<f", float(v))


def props(type_name, properties):
    out = u32(MAP_OBJECT_TYPES.index(type_name)) + i32(len(properties))
    for k, v in properties.items():
        out += s(k) + s(str(v))
    return out


def map_object(name, oid, rect, type_name, properties):
    x, y, w, h = rect
    out = s(name) + u32(oid) + f32(x) + f32(y) + f32(w) + f32(h)
    out += bytes([0, 0]) + f32(0) + i32(0)          # flipH, flipV, rotation, no vertices
    return out + props(type_name, properties)


def group(g, ts_w, ts_h, next_id, margin):
    mx, my = margin * SCREEN_W, margin * SCREEN_H
    w, h = g["width"] + 2 * mx, g["height"] + 2 * my
    flags = [FLAG_COLLISION | SHAPE_SQUARE] * (w * h)
    tiles = [EMPTY_TILE] * (w * h)
    for y in range(my, my + g["height"]):
        for x in range(mx, mx + g["width"]):
            flags[y * w + x] = 0
    for rx, ry, rw, rh in g["solid"]:
        for y in range(my + ry, my + ry + rh):
            for x in range(mx + rx, mx + rx + rw):
                flags[y * w + x] = FLAG_COLLISION | SHAPE_SQUARE
                tiles[y * w + x] = g.get("tile", 0)
    out = s(g["name"]) + i32(w) + i32(h) + i32(ts_w) + i32(ts_h)
    out += b"".join(u32(f) for f in flags)
    out += i32(1) + u32(RENDER_LAYER_FG) + u32(RENDER_TYPE_ALPHA) + i32(w * h)
    out += b"".join(u32(t) for t in tiles)
    rooms = g.get("rooms", [])
    groups = [("Objects", g.get("objects", []))] + sorted(g.get("objectGroups", {}).items())
    out += i32(1 + len(groups))
    out += s("Rooms") + i32(len(rooms))
    for r in rooms:
        tx, ty, tw, th = r["tiles"]
        out += map_object(r["name"], next_id, [(mx + tx) * TILE, (my + ty) * TILE, tw * TILE, th * TILE], r.get("type", "Generic"), r.get("props", {}))
        next_id += 1
    for group_name, objects in groups:
        out += s(group_name) + i32(len(objects))
        for o in objects:
            x, y, ow, oh = o["rect"]
            out += map_object(o["name"], next_id, [mx * TILE + x, my * TILE + y, ow, oh], o["type"], o.get("props", {}))
            next_id += 1
    out += i32(0) + i32(0) + i32(0) + i32(0)        # property sets, tiles with properties, line segments, tiles with lines
    return out, next_id


def tile_map(desc):
    ts_w, ts_h = desc["tileSetWidthTiles"], desc["tileSetHeightTiles"]
    groups = desc["groups"]
    margin = desc.get("marginScreens", 1)
    block = s(desc["tileSet"]) + i32(max(g["width"] for g in groups) + 2 * margin * SCREEN_W)
    block += i32(max(g["height"] for g in groups) + 2 * margin * SCREEN_H)
    block += i32(ts_w) + i32(ts_h) + i32(len(groups))
    next_id = 1
    for g in groups:
        data, next_id = group(g, ts_w, ts_h, next_id, margin)
        block += data
    return i32(len(block)) + block


def xnb(payload):
    body = bytes([1]) + s("WelveRex.THTileMapReader, WelveRex") + i32(0) + bytes([0, 1]) + payload
    return b"XNBw" + bytes([5, 0]) + i32(10 + len(body)) + body


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    desc_path = sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, "world.json")
    content = sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, "..", "Content")
    with open(desc_path) as f:
        desc = json.load(f)
    out = os.path.join(content, "Art", "TileMaps", "World.xnb")
    os.makedirs(os.path.dirname(out), exist_ok=True)
    with open(out, "wb") as f:
        f.write(xnb(tile_map(desc)))
    print("wrote %s" % out)


if __name__ == "__main__":
    main()
