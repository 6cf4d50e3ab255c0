#!/usr/bin/env python3
"""Writes the blank placeholder textures as Texture2D .xnb files (one flat colour each).

Each entry: content path (without .xnb), width, height, RGBA colour.
Sprite-sheet textures must cover every frame rectangle their XML declares (8x8 frames at 0,0);
the bitmap fonts are a 16x16 grid of cells.
Usage: python3 tools/make_textures.py [Content dir]   (default: Content beside tools/)
"""
import os, struct, sys

CLEAR = (0, 0, 0, 0)
WHITE = (255, 255, 255, 255)
GREY = (64, 64, 64, 255)

INPUT_ICONS = {
    "X360": "DPadUp DPadDown DPadLeft DPadRight AButton BButton XButton YButton StartButton BackButton "
            "BigButton LButton LTrigger RButton RTrigger LeftAnalogUp LeftAnalogDown LeftAnalogLeft "
            "LeftAnalogRight LeftAnalogPress RightAnalogUp RightAnalogDown RightAnalogLeft RightAnalogRight "
            "RightAnalogPress LeftAnalogEqualsDPad",
    "PS4": "DPadUp DPadDown DPadLeft DPadRight CrossButton CircleButton SquareButton TriangleButton "
           "OptionsButton BigButton ShareButton L1Button L2Button R1Button R2Button LeftAnalogUp "
           "LeftAnalogDown LeftAnalogLeft LeftAnalogRight L3Button RightAnalogUp RightAnalogDown "
           "RightAnalogLeft RightAnalogRight R3Button",
    "Switch": "SwitchAButton SwitchBButton SwitchXButton SwitchYButton SwitchDPadUp SwitchDPadDown "
              "SwitchDPadLeft SwitchDPadRight SwitchLButton SwitchRButton SwitchZLButton SwitchZRButton "
              "SwitchLButtonAndRButton SwitchPlusButton SwitchMinusButton SwitchLeftAnalogUp "
              "SwitchLeftAnalogDown SwitchLeftAnalogLeft SwitchLeftAnalogRight SwitchLeftAnalogPress "
              "SwitchRightAnalogUp SwitchRightAnalogDown SwitchRightAnalogLeft SwitchRightAnalogRight "
              "SwitchRightAnalogPress",
}

TEXTURES = [
    # THGraphics.LoadContent
    ("Art/Textures/Glitches/RandomGlitchTexture1", 8, 8, CLEAR),
    ("Art/Textures/Glitches/RandomGlitchTexture2", 8, 8, CLEAR),
    ("Art/Textures/Glitches/HSyncGlitch1", 8, 8, CLEAR),
    ("Art/Textures/Glitches/StaticTexture", 8, 8, CLEAR),
    ("Art/Textures/Glitches/RasterDistortion", 8, 8, CLEAR),
    ("Art/Textures/Utility/TriangleWhite", 8, 8, WHITE),
    # DalviLin.LoadFonts: THFont bitmaps, 16x16 cells of code page 437
    ("Fonts/PrimordialCodeFont8x8", 128, 128, CLEAR),
    ("Fonts/PrimordialScriptFont8x8", 128, 128, CLEAR),
    ("Fonts/VykhyaFont8x8", 128, 128, CLEAR),
    ("Fonts/PrimordialScriptFont10x10", 160, 160, CLEAR),
    # sprite sheets (frames 8x8 at 0,0)
    ("Art/Sprites/Packed/UISprites", 64, 32, WHITE),
    ("Art/Sprites/Packed/Items", 8, 8, WHITE),
    ("Art/Sprites/Packed/SpriteEffects", 8, 8, CLEAR),
    ("Art/Sprites/Packed/TitleScroll", 96, 64, GREY),   # story scroll pictures (96x64 frames at 0,0)
    # audio volume and accessibility bars (THHealthBarUI)
    ("Art/Textures/UI/HUD/HealthFG", 8, 8, WHITE),
    ("Art/Textures/UI/HUD/HealthBG", 8, 8, GREY),
    # input icons (title, controller configuration, every icon style)
    ("Art/Textures/UI/Input/InvisibleButton", 16, 16, CLEAR),
] + [("Art/Textures/UI/Input/%s/%s" % (style, n), 16, 16, WHITE)
     for style, names in INPUT_ICONS.items() for n in names.split()]


def s(text):
    b = text.encode("utf-8")
    assert len(b) < 0x80
    return bytes([len(b)]) + b


def xnb(w, h, rgba):
    reader = s("Microsoft.Xna.Framework.Content.Texture2DReader")
    pixels = bytes(rgba) * (w * h)
    body = bytes([1]) + reader + struct.pack("<i", 0) + bytes([0, 1])
    body += struct.pack("<iIIII", 0, w, h, 1, len(pixels)) + pixels
    return b"XNBw" + bytes([5, 0]) + struct.pack("<i", 10 + len(body)) + body


def main():
    content = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "Content")
    for path, w, h, rgba in TEXTURES:
        full = os.path.join(content, path + ".xnb")
        os.makedirs(os.path.dirname(full), exist_ok=True)
        with open(full, "wb") as f:
            f.write(xnb(w, h, rgba))
    print("wrote %d textures under %s" % (len(TEXTURES), content))


if __name__ == "__main__":
    main()
