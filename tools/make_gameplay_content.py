#!/usr/bin/env python3
"""Writes the placeholder content that gameplay loads beyond the title screen: blank Texture2D
.xnb files (one flat colour each, written with make_textures.xnb) and the sprite sheets
(Content/Art/Sprites/Packed/*.xml) of the heroes, NPCs, doors, save station and projectiles.

Every sheet declares each animation the code plays on what it draws (PlayAnimation throws on an
unknown name), one frame each covering the whole texture (an animation's options may give
more key frames or another frame size). A frame's origin is its bottom centre,
so the sprite stands on its position (doors: top-left, as a door's position is its map object's
top-left corner); the collision box (animation mCollisionList) is the frame.
The hero sheets hold every animation name the hero states play (src/THHero*State.cs, THIndra*,
THDrone*), plain names only (no '_' aim suffix, so each plays for every aim direction).
Usage: python3 tools/make_gameplay_content.py [Content dir]
"""
import os, sys
from xml.sax.saxutils import quoteattr

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from make_textures import xnb, CLEAR, WHITE, GREY  # noqa: E402

HERO_ANIMATIONS = """Idle Run Walk Jog ToRun FromRun ToWalk FromWalk ToJog FromJog StandingJump StandingFall
StandingLand RunningJump RunningFall RunningLand WalkingLand Crouch ToCrouch FromCrouch CrouchWalk Wound Death
Dead LockPositionStanding WallCling WallGrab TurboZip ClimbUp ClimbIdle ClimbDown ClimbToLedgeHang LedgeGrab
LedgeHang LedgeHangToMantle LedgeHangToReach LedgeHangToClimb LedgeReachToHang LedgeMantleToIdle
LedgeMantleToHang LedgeMantleToCrouch LedgeJumpVertical LedgeDangleToHang StandingJumpLedgeReach
RunningJumpLedgeReach ToConcentrateCrouching FromConcentrateCrouching ToFly Fly FromFly EnergyCage
EnergyCageForm EnergyCageDissolve WakeUp TreadWater Swim Drowning ThrowJumping TentacleStanding
TentacleCrouching Projectile Hatch Emerge GrappleHang ChargingVortex ChargingVortex1 ChargingVortexBreach
""".split()

ONCE_PREFIXES = ("To", "From", "Ledge", "Climb", "EnergyCageForm", "EnergyCageDissolve", "Throw", "Tentacle")
ONCE_NAMES = ("Wound", "Death", "Hatch", "Emerge", "WakeUp", "StandingJumpLedgeReach", "RunningJumpLedgeReach")


def hero_looping(name):
    """Transitions, landings, attacks and one-shot moves play once (their states wait for the end);
    stances, movement cycles and falls loop."""
    if name in ("LedgeHang", "ClimbIdle", "ClimbUp", "ClimbDown"):
        return True
    return not (name.startswith(ONCE_PREFIXES) or name.endswith(("Land", "Attack")) or name in ONCE_NAMES)


# sheet name -> (texture, width, height, colour, collision inset, [(animation, looping)], attachment points)
LOOP, ONCE = True, False
SHEETS = {
    "Indra": ("Indra", 12, 30, (80, 200, 255, 255), 1, [(a, hero_looping(a)) for a in HERO_ANIMATIONS],
              [("Muzzle0", 8, -12), ("Flashlight", 4, -22), ("EyePos", 2, -24)]),
    "Drone": ("Drone", 10, 10, (220, 220, 80, 255), 0, [(a, hero_looping(a)) for a in HERO_ANIMATIONS],
              [("Muzzle0", 6, -5), ("Flashlight", 4, -6), ("EyePos", 2, -6)]),
    "BodyGuard": ("BodyGuard", 14, 32, (60, 200, 60, 255), 1, [("Idle", LOOP)], []),
    "Enemies": ("Enemies", 16, 16, (230, 60, 60, 255), 0,
                [("DaragaMouthOpenIdle", LOOP), ("Crawl", LOOP), ("Roll", LOOP), ("Morph", ONCE), ("Unmorph", ONCE)],
                [("Muzzle0", 8, -8)]),
    "Doors": ("Doors", 16, 32, (160, 110, 60, 255), 0, [("DoorIdle", LOOP), ("DoorOpen", ONCE), ("DoorClose", ONCE)], []),
    "SaveStations": ("SaveStations", 32, 32, (255, 255, 255, 255), 0, [("Glow", LOOP)], []),
    # the boss of BossRoom (THDeformedIndra)
    "DeformedIndra": ("DeformedIndra", 24, 40, (170, 60, 200, 255), 1, [("DeformedIndraIdle", LOOP)], []),
    "Projectiles": ("Projectiles", 6, 4, (255, 255, 0, 255), 0,
                    [("BlasterShot", LOOP), ("TetheredChargeCenter", LOOP), ("TetheredChargeOuter", LOOP),
                     ("TetheredChargeCenterBreach", LOOP), ("TetheredChargeOuterBreach", LOOP),
                     # the tip of the drone's silk line (THSilkLine, weapon ArmEskiri)
                     ("SilkLineOpen", ONCE), ("SilkLineClose", ONCE), ("SilkLineOpenBreach", ONCE), ("SilkLineCloseBreach", ONCE)], []),
    # the hack and glitch tools' enemies (THSnareGrass), the glitch ray's muzzle flash and its beam particles
    "ToolEnemies": ("ToolEnemies", 16, 16, (200, 80, 230, 255), 0, [("Idle", LOOP), ("Attack", ONCE)], []),
    "Tools": ("Tools", 6, 4, (120, 255, 200, 255), 0, [("GlitchRayFlash", LOOP), ("GlitchGunWave", ONCE)], []),
    # talking, the terminal and the ending's NPCs (THTownsPerson, THAnsible, THNuclearBomb, THIndraSleeping)
    "TownsPerson": ("TownsPerson", 14, 30, (200, 160, 120, 255), 1, [("Idle", LOOP)], []),
    "Ansible": ("Ansible", 16, 24, (80, 120, 200, 255), 0, [("AnsibleOn", LOOP), ("AnsibleOff", LOOP)], []),
    "Nuke": ("Nuke", 32, 32, (200, 200, 200, 255), 0,
             [("Idle", LOOP), ("Fluid", LOOP), ("Background", LOOP), ("Chargeup", LOOP), ("Alarm1", LOOP)],
             [("Fuel", 0, -16), ("Center", 0, -16), ("Alarm0", -12, -28), ("Alarm1", -4, -28), ("Alarm2", 4, -28), ("Alarm3", 12, -28)]),
    "IndraSleeping": ("Indra", 12, 30, (80, 200, 255, 255), 1, [("Dead", LOOP), ("Idle", LOOP)], []),
}
# the heroine's sprite set once she holds ArmAnuman (THIndra.RebuildInventory), and the drone's in
# the Breach (THDrone.OnBreachEnter): the same sheets
SHEETS["IndraNano"] = SHEETS["Indra"]
SHEETS["DroneBreach"] = SHEETS["Drone"]

# The boss door's idle look (THUdugDoor, both sides). The freight elevator is as large as its map
# object (its frames reach past the door texture's edge, which repeats the one colour); its panel moves a pixel each time the open animation's key frame changes
# (src/THExteriorDoor.cs:388), so that animation loops over two frames: closing plays it reversed
# from where the idle animation left the frame index (src/THExteriorDoor.cs:293-298).
SHEETS["Doors"][5].extend([("BossDoorIdle", LOOP, {"size": (16, 24)}), ("ElevatorIdle", LOOP, {"size": (32, 48)}),
                           ("ElevatorOpen", LOOP, {"frames": 2, "size": (32, 48)})])
# The linked ports (THUpstreamPort, Animation=UpstreamPort): the pod and its shaft.
SHEETS["SaveStations"][5].extend([("UpstreamPort", LOOP), ("UpstreamPortShaft", LOOP, {"size": (16, 64)})])

TEXTURES = [
    # THGameplayState.Initialize / LoadWorlds
    ("Art/TileSets/WorldTiles", 64, 64, (110, 110, 120, 255)),
    ("Art/TileSets/WorldTilesHighContrast", 64, 64, (255, 255, 255, 255)),
    ("Art/TileSets/CrackedTiles", 16, 16, CLEAR),
    ("Art/TileSets/CrackedTilesBreach", 16, 16, CLEAR),
    ("Art/TileSets/CrackedCrates", 16, 16, CLEAR),
    ("Art/Textures/Effects/KiBreachPortal", 8, 8, CLEAR),
    ("Art/Textures/Effects/TetherLaser", 8, 8, WHITE),      # the drone's TetheredCharge (Weapons.xml mLaserTexture)
    # THHUD, THMapUI, THCompassUI, map and inventory windows
    ("Art/Textures/UI/HUD/StaminaFG", 8, 8, WHITE),
    ("Art/Textures/UI/HUD/StaminaBG", 8, 8, GREY),
    ("Art/Textures/UI/HUD/DroneHealthFG", 8, 8, WHITE),
    ("Art/Textures/UI/HUD/DroneHealthBG", 8, 8, GREY),
    ("Art/Textures/UI/HUD/NanoFG", 8, 8, WHITE),
    ("Art/Textures/UI/HUD/NanoBG", 8, 8, GREY),
    ("Art/Textures/UI/HUD/LockPosition", 8, 8, WHITE),
    ("Art/Textures/UI/Input/RingDial", 16, 16, WHITE),
    ("Art/Textures/UI/Compass/CompassDark", 16, 16, GREY),
    ("Art/Textures/UI/Compass/CompassArms", 16, 16, CLEAR),
    ("Art/Textures/UI/Compass/CompassPortals", 16, 16, CLEAR),
    ("Art/Textures/UI/Compass/CompassGem", 8, 8, WHITE),
    ("Art/Textures/UI/Map/EntranceArrowRight", 8, 8, WHITE),
    ("Art/Textures/UI/Map/EntranceArrowLeft", 8, 8, WHITE),
    ("Art/Textures/UI/Map/EntranceArrowUp", 8, 8, WHITE),
    ("Art/Textures/UI/Map/EntranceArrowDown", 8, 8, WHITE),
    ("Art/Textures/UI/Map/SelectedCell", 8, 8, WHITE),
    ("Art/Textures/UI/Map/NotStartedPip", 8, 8, GREY),
    ("Art/Textures/UI/Map/InProgressPip", 8, 8, WHITE),
    ("Art/Textures/UI/Map/CompletionPip", 8, 8, WHITE),
] + [("Art/Textures/UI/Map/%s1_%d" % (layer, size), 8, 8, GREY)
     for layer in ("Outside", "Inside", "Breach") for size in (24, 48)] \
  + [("Art/Textures/UI/Input/QuickSelect%d" % i, 16, 16, WHITE) for i in range(1, 11)] \
  + [("Art/Sprites/Packed/" + tex, w, h, colour) for tex, w, h, colour, _, _, _ in SHEETS.values()] \
  + [("Art/Textures/UI/Credits/" + name, 64, 48, GREY)     # THCreditsState.THCreditsImages
     for name in ("SaveChalice", "DamuUrn", "BreachAltar", "DroneFull", "Damu", "IndraFull")]


def sheet_xml(texture, full_w, full_h, inset, animations, points):
    lines = ["<THSpriteSheetData>", "  <mSpriteData mTextureName=%s>" % quoteattr(texture)]
    pts = "".join('<THAttachmentPointData mName="%s" mX="%d" mY="%d"/>' % p for p in points)
    for name, looping, *extra in animations:
        # an animation may carry options: {"frames": key frame count, "size": (w, h) of its frames}
        opts = extra[0] if extra else {}
        # crouching hero animations use the lower two thirds of the frame, so crouching shows
        w, h = full_w, (full_h * 2 // 3 if texture in ("Indra", "Drone") and "Crouch" in name else full_h)
        w, h = opts.get("size", (w, h))
        box = '<mCollisionList><THSpriteCollisionData mX="%d" mY="%d" mWidth="%d" mHeight="%d"/></mCollisionList>' % (
            -(w // 2) + inset, -h + inset, w - 2 * inset, h - inset)
        ox, oy = (0, 0) if texture == "Doors" else (w // 2, h)
        # the effects manager draws projectiles only in the additive-style render types
        render = ' mRenderType="Additive"' if texture == "Projectiles" else ""
        lines.append('    <THSpriteAnimationData mName="%s" mIsLooping="%s"%s>' % (name, "true" if looping else "false", render))
        lines.append("      " + box)
        lines += ['      <THFrameData mWidth="%d" mHeight="%d" mUVWidth="%d" mUVHeight="%d" mOriginX="%d" mOriginY="%d">%s</THFrameData>'
                  % (w, h, w, h, ox, oy, pts)] * opts.get("frames", 1)
        lines.append("    </THSpriteAnimationData>")
    lines += ["  </mSpriteData>", "</THSpriteSheetData>", ""]
    return "\n".join(lines)


def main():
    content = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "Content")
    for path, w, h, rgba in TEXTURES:
        full = os.path.join(content, path + ".xnb")
        os.makedirs(os.path.dirname(full), exist_ok=True)
        with open(full, "wb") as f:
            f.write(xnb(w, h, rgba))
    for name, (tex, w, h, _, inset, anims, points) in SHEETS.items():
        with open(os.path.join(content, "Art", "Sprites", "Packed", name + ".xml"), "w") as f:
            f.write(sheet_xml(tex, w, h, inset, anims, points))
    print("wrote %d textures and %d sprite sheets under %s" % (len(TEXTURES), len(SHEETS), content))


if __name__ == "__main__":
    main()
