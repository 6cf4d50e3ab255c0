#!/usr/bin/env python3
"""Writes placeholder effects as MonoGame DesktopGL .xnb files (MGFX version 10, GLSL).

Every effect exposes every technique name the code asks for; each technique has one pass
that draws texture x vertex colour (the deferred lighting pass adds its ambient colour). World-space effects get a vertex shader that places
pixel positions with ViewportPos / ViewportSize (the code's camera parameters); the others
are pixel-shader-only, so SpriteBatch's own vertex shader stays in place.
No sampler is listed in the MGFX data, so the texture the code binds to slot 0
(SpriteBatch, or GraphicsDevice.Textures[0]) is what gets sampled.
Usage: python3 tools/make_effects.py [Content dir]   (default: Content beside tools/)
"""
import os, struct, sys, zlib

TECHNIQUES = """AutoMapGridTechnique AutoMapTechnique AutoMapTexturedTechnique BloomTechnique
BreachPortalTechnique ColorCorrectionTechnique CompassFlashTechnique CorruptionTechnique
DamageGlowShatterTechnique DamageTechnique DayLightTechnique DefaultTechnique
DeferredLightingTechnique DisabledTechnique DistortionTechnique DoorGlowingTechnique
FlashTechnique GaussianBlurHorizontalTechnique GaussianBlurVerticalTechnique
GlitchDamageTechnique GlitchTechnique GradientTechnique HackingBGTechnique
HackingRadiusTechnique HealthBarTechnique JuliaSpiralTechnique LightRadiusTechnique
OuterGlowTechnique OutlineTechnique OverclockTechnique PostTechnique ScaleTechnique
ShadedTechnique ShadowTechnique ShatterTechnique StrobeTechnique SwarmTechnique
TileSetContrastTechnique TileTechnique TintedAdditiveTechnique TintedChargeTechnique
VisionConeTechnique WeaponChargeTechnique WhiteFadeTechnique""".split()

# effects whose draws are placed in world pixels by the camera (SetEffectViewport callers)
WORLD = """THSpriteShader THSpineShader THIndraShader THTileShader THDamageableTileShader
THGlitchableTileShader THNPCShader THRandomizedGridShader THItemShader THLaserShader
THVisionShader""".split()
SCREEN = """THBackgroundShader THUIShader THVignetteShader THBlurShader THBreachShader
THBreachBombShader THBreachTransitionShader THGateBreakerShader THHallucinationShader
THColorCorrectionShader THDistortionShader THScanlineShader THCellularAutomataShader
THDeferredLightingShader""".split()
SCREEN_TECHNIQUES = {"PostTechnique"}   # full-screen passes even in a world-space effect

PS = """#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

uniform sampler2D ps_s0;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	gl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;
}
"""

VS = """#ifdef GL_ES
precision highp float;
precision mediump int;
#endif

uniform vec4 vs_uniforms_vec4[3];
uniform vec4 posFixup;
attribute vec4 vs_v0;
attribute vec4 vs_v1;
attribute vec4 vs_v2;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	vec2 p = (vs_v0.xy - vs_uniforms_vec4[0].xy) / vs_uniforms_vec4[1].xy;
	gl_Position = vec4(p.x * 2.0 - 1.0, 1.0 - p.y * 2.0, 0.0, 1.0);
	vFrontColor = vs_v1;
	vTexCoord0 = vs_v2;
	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
}
"""

# The deferred lighting pass (THWorldLayer.DrawLightingQuad) adds its AmbientLightColor (the
# emergency lighting of the escape, a lit room's ambient colour; black otherwise) to the light
# drawn into the shadow target.
PS_AMBIENT = PS.replace("uniform sampler2D ps_s0;", "uniform vec4 ps_uniforms_vec4[1];\nuniform sampler2D ps_s0;").replace(
    "* vFrontColor;", "* vFrontColor + vec4(ps_uniforms_vec4[0].xyz, 0.0);")
AMBIENT = {"THDeferredLightingShader"}

# parameters of the world vertex shader: (name, byte offset in vs_uniforms_vec4)
VS_PARAMS = [("ViewportPos", 0), ("ViewportSize", 16), ("RenderTargetSize", 32)]

# float4 parameters, in no constant buffer, that the code reads back (GetValueVector4) from an effect
VECTOR4_PARAMS = {"THNPCShader": ["Static_Heat_Glitch_W", "PulseColor"]}


def s(text):  # BinaryWriter string: 7-bit length + UTF-8
    b = text.encode("utf-8")
    n, out = len(b), bytearray()
    while True:
        if n < 0x80:
            out.append(n)
            break
        out.append((n & 0x7F) | 0x80)
        n >>= 7
    return bytes(out) + b


i32 = lambda v: struct.pack("<i", v)


def shader(is_vs, code, cbuffers, attributes):
    b = bytearray(struct.pack("<?", is_vs) + i32(len(code)) + code.encode("ascii"))
    b.append(0)  # samplers: none listed, slot 0 keeps the texture the caller bound
    b.append(len(cbuffers)); b += bytes(cbuffers)
    b.append(len(attributes))
    for name, usage in attributes:  # usage: VertexElementUsage, index 0, location 0
        b += s(name) + bytes([usage, 0]) + struct.pack("<h", 0)
    return bytes(b)


def effect(name, world):
    b = bytearray()
    if world:
        b += i32(1) + s("vs_uniforms_vec4") + struct.pack("<h", 48) + i32(len(VS_PARAMS))
        for i, (_, off) in enumerate(VS_PARAMS):
            b += i32(i) + struct.pack("<H", off)
        b += i32(2)
        b += shader(False, PS, [], [])
        # the name makes each vertex shader unique: MonoGame links one program per distinct shader pair
        # and looks up the attribute locations only for the shader objects it linked first
        b += shader(True, "// " + name + "\n" + VS, [0], [("vs_v0", 0), ("vs_v1", 1), ("vs_v2", 2)])
        b += i32(len(VS_PARAMS) + len(VECTOR4_PARAMS.get(name, [])))
        for pname, _ in VS_PARAMS:  # class Vector(1), type Single(3), 1 row, 2 columns
            b += bytes([1, 3]) + s(pname) + s("") + i32(0) + bytes([1, 2]) + i32(0) + i32(0)
            b += struct.pack("<2f", 0.0, 0.0)
    elif name in AMBIENT:  # one float3 parameter in the pixel shader's constant buffer
        b += i32(1) + s("ps_uniforms_vec4") + struct.pack("<h", 16) + i32(1) + i32(0) + struct.pack("<H", 0)
        b += i32(1) + shader(False, PS_AMBIENT, [0], []) + i32(1)
        b += bytes([1, 3]) + s("AmbientLightColor") + s("") + i32(0) + bytes([1, 3]) + i32(0) + i32(0)
        b += struct.pack("<3f", 0.0, 0.0, 0.0)
    else:
        b += i32(0) + i32(1) + shader(False, PS, [], []) + i32(len(VECTOR4_PARAMS.get(name, [])))
    for pname in VECTOR4_PARAMS.get(name, []):  # class Vector(1), type Single(3), 1 row, 4 columns
        b += bytes([1, 3]) + s(pname) + s("") + i32(0) + bytes([1, 4]) + i32(0) + i32(0)
        b += struct.pack("<4f", 0.0, 0.0, 0.0, 0.0)
    b += i32(len(TECHNIQUES))
    for t in TECHNIQUES:
        vs = 1 if world and t not in SCREEN_TECHNIQUES else -1
        b += s(t) + i32(0) + i32(1)                      # annotations, one pass
        b += s("P0") + i32(0) + i32(vs) + i32(0) + b"\0\0\0"  # no state blocks
    key = zlib.crc32(name.encode()) & 0x7FFFFFFF
    mgfx = b"MGFX" + bytes([10, 0]) + i32(key) + bytes(b) + b"MGFX"
    reader = s("Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework")
    body = bytes([1]) + reader + i32(0) + bytes([0, 1]) + i32(len(mgfx)) + mgfx
    return b"XNBw" + bytes([5, 0]) + i32(10 + len(body)) + body


def main():
    content = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "Content")
    out = os.path.join(content, "Shaders")
    os.makedirs(out, exist_ok=True)
    for name in WORLD + SCREEN:
        with open(os.path.join(out, name + ".xnb"), "wb") as f:
            f.write(effect(name, name in WORLD))
    print("wrote %d effects to %s" % (len(WORLD + SCREEN), out))


if __name__ == "__main__":
    main()
