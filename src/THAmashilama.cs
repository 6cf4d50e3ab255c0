/*
 * Runs a scripted boss fight as a state machine that advances once per frame. It starts when a
 * fuel valve switch turns on: the boss waits, lets the camera watch the bomb, talks, then flies to
 * each remaining valve, nearest first, and drops goo that spawns a shell over it. After a
 * monologue it hovers beside the hero and either casts spell projectiles or sweeps eight flagella
 * lasers, with the mix set by how many capsules have been drained. Destroyed shells lead to
 * lightning-formed energy cages over switches, enough damage stuns it, and a cage attack on the
 * hero runs a final scripted sequence of travel, dialogue and a leap into a strangle.
 * UpdateInternal advances the states, while TakeDamage and the internal callbacks switch them from
 * outside; Draw and DrawWeapons render the extra sprites, the lightning and the lasers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// The constants below are durations, compared against the elapsedFrames values summed in
    /// UpdateInternal, or distances in pixels. None of the progress counters among the fields is
    /// reset anywhere in this class.
    /// </summary>
    [THFactory(typeof(THAmashilama))]
    class THAmashilama : THNPC
    {
        /// <summary>
        /// Also used as the length of the camera transitions in FocusOnAmashilama and FocusOnHero.
        /// </summary>
        private const float PAUSE1_TICKS = 30;
        private const float PAUSE3_TICKS = 2;
        private const float NUKE_WATCH_TICKS = 240;
        /// <summary>
        /// Sets the size of the goo shell and energy cage lists. The laser arrays hold twice this,
        /// four lasers for each flagellum.
        /// </summary>
        private const int NUM_SWITCHES = 4;
        /// <summary>
        /// How far above the top center of a valve the boss stops before dropping goo.
        /// </summary>
        private const float GOO_SPAWN_HEIGHT = 112;
        /// <summary>
        /// Goo starts falling at this speed and speeds up by 0.75 per frame until it reaches
        /// GOO_MAX_SPEED.
        /// </summary>
        private const float GOO_START_SPEED = 1;
        private const float GOO_MAX_SPEED = 3;
        private const float TALKING_SPEED = 3;
        private const float CAGE_SPEED = 1;
        private const float TRAVEL_SPEED = 5;
        private const float DEFEAT_SPEED = 1;
        /// <summary>
        /// At zero, PAUSE2 passes on its first update, so the boss heads for the next valve at
        /// once.
        /// </summary>
        private const float SWITCH_PAUSE_TICKS = 0;
        private const float WAVE_PER_BEAT = 0.25f;
        private const float RADIUS = 32;
        /// <summary>
        /// The horizontal gap ATTRACT tries to keep between the boss and the hero's center.
        /// </summary>
        private const float TARGET_X_DISTANCE = 120;
        private const float MAX_SPEED = 3;
        /// <summary>
        /// Added to the velocity once per frame toward the hover point. From rest it takes 3 /
        /// 0.075 = 40 frames to reach MAX_SPEED.
        /// </summary>
        private const float ACCELERATION = 0.075f;
        private const float AGGRO_RANGE = 192;
        private const float MOVEMENT_SPEED_BOOST = 1;
        private const float LASER_FIRE_TICKS = 90;
        /// <summary>
        /// The sweep runs this far before and past the hero's position, so each sweep covers 320
        /// pixels.
        /// </summary>
        private const float LASER_STROKE_LENGTH = 160;
        private const float SPELL_COOLDOWN_TICKS = 60;
        private const float LASER_COOLDOWN_TICKS = 90;
        private const float CAGE_COOLDOWN_TICKS = 30;
        /// <summary>
        /// The start and end rates are equal, so the Lerp in UpdateLightning gives 1 whatever its
        /// weight.
        /// </summary>
        private const float LIGHTNING_START_SCROLL_RATE = 1;
        private const float LIGHTNING_END_SCROLL_RATE = 1;
        private const float LIGHTNING_LENGTH = 64;
        private const float LIGHTNING_WIDTH = 13;
        private const float LIGHTNING_EXPAND_FRAMES = 5;
        private const float LIGHTNING_IDLE_FRAMES = 0;
        private const float LIGHTNING_CONTRACT_FRAMES = 5;
        /// <summary>
        /// Time between one energy cage spawn and the next check for an unprotected switch.
        /// </summary>
        private const float ENERGY_CAGE_FORM_FRAMES = 90;
        private const float DEFEAT_HEIGHT = 64;
        private const float DEFEAT_X_DISTANCE = 96;
        /// <summary>
        /// The threshold for the damage total summed across hits. For example, four hits of 90 make
        /// 360, which stuns on the fourth hit if the state allows it.
        /// </summary>
        private const int STUN_HP = 350;
        private const float STUN_FRAMES = 300;

        /// <summary>
        /// Grows with every hit in every state. It is cleared only when a stun ends, so damage
        /// taken during scripted states still counts toward the next stun.
        /// </summary>
        private int mStunDamage;
        private float mStunTicks;
        private float mPauseTicks;
        private float mNukeWatchTicks;
        private float mEnergyCageFormTicks;
        /// <summary>
        /// The cutscene currently shown. States that wait on it treat null as finished.
        /// </summary>
        private THCutsceneState mDialogue;

        /// <summary>
        /// Reused for two targets: first the center of the AmashilamaPos region picked by the
        /// triggering switch, and later the boss's cage-attack position.
        /// </summary>
        private Vector2 mDialoguePosition = Vector2.Zero;
        private Vector2 mIndraCagePosition = Vector2.Zero;
        private Vector2 mTargetPosition;
        /// <summary>
        /// The room bounds shrunk by 48 pixels on every side. ATTRACT clamps the boss inside them
        /// and uses them to choose which side of the hero to hover on.
        /// </summary>
        private RectangleF mBattleBounds;
        private THSwitch mCurrentSwitch;
        /// <summary>
        /// The origin of each SmoothStep trip. The constructor sets it to the map object's center,
        /// and WATCH_NUKE_FUELING teleports the boss there.
        /// </summary>
        private Vector2 mStartPos = Vector2.Zero;
        private Vector2 mIndraCageStartPos = Vector2.Zero;
        private Vector2 mGooVelocity = Vector2.Zero;
        /// <summary>
        /// With mTravelTicks it gives the travel progress t = mTravelTicks / mTotalTravelTicks,
        /// capped at 1.
        /// </summary>
        private float mTotalTravelTicks;
        private float mTravelTicks;
        private float mSwitchPauseTicks;
        private float mLaserFireTicks;
        private float mTotalElapsedFrames;
        /// <summary>
        /// Starts at one spell cooldown, so the first attack in ATTRACT comes at least 60 ticks
        /// after the monologue ends.
        /// </summary>
        private float mCooldownTicks = SPELL_COOLDOWN_TICKS;
        private bool mFlagellaEnabled;
        /// <summary>
        /// Indexed by valve number minus one, so FuelValve3 pairs with entry 2. The cage list below
        /// uses the same indexing.
        /// </summary>
        private List<THAmashilamaGooShell> mGooShells = new List<THAmashilamaGooShell>(NUM_SWITCHES);
        private List<THAmashilamaEnergyCage> mEnergyCages = new List<THAmashilamaEnergyCage>(NUM_SWITCHES);
        /// <summary>
        /// Stays null until the battle is triggered. Because it is then non-null, UpdatePowerState
        /// cannot trigger the battle twice. Each visited valve is removed from it.
        /// </summary>
        private HashSet<THSwitch> mSwitches;
        private THWeapon mSpellWeapon;
        private THSprite mLaserTargetSprite;
        /// <summary>
        /// Entries 0 to 3 belong to the left flagellum and 4 to 7 to the right, matching the two
        /// loops in UpdateInternal.
        /// </summary>
        private THNPCLaser[] mLaserWeapons = new THNPCLaser[2 * NUM_SWITCHES];
        private THSprite[] mLaserMuzzleSprites = new THSprite[2 * NUM_SWITCHES];
        private THLightningBolt mLightningBolt;
        private THAmashilamaState mState;
        private THSprite mFlagellaSpriteLeft;
        private THSprite mFlagellaSpriteRight;
        private THSprite mGooSprite;
        private THSprite mIndraLeapSprite;
        private THSoundEffect mLightningGunSound;
        private Vector2 mLightningTarget;
        private Vector2 mLaserTargetStart;
        private Vector2 mLaserTargetEnd;
        private Vector2 mLaserTarget;
        /// <summary>
        /// Raised by OnCapsuleDrained. It selects the spell and laser mix in ATTRACT.
        /// </summary>
        private int mCapsulesDrained;
        private int mGooShellsSpawned;
        /// <summary>
        /// The first destruction enables that shell's switch instead of caging it. Later
        /// destructions spawn cages. A non-zero value also makes the end of a stun try to cage a
        /// switch.
        /// </summary>
        private int mGooShellsDestroyed;
        /// <summary>
        /// Counts attack attempts in ATTRACT. Its low bits choose between lasers and spells once
        /// two or three capsules are drained.
        /// </summary>
        private int mAttackNum;
        /// <summary>
        /// Set in OnAddedToRoom. GetVisualBounds falls back to the current room while it is null.
        /// </summary>
        private THRoom mRoom;

        public static void AddToFactory()
        {
            // Registers Create under the name "THAmashilama" so the NPC factory can build this
            // boss from map data.
            THNPCFactory.AddDelegate("THAmashilama", Create);
        }

        /// <summary>
        /// Returns null, so no boss appears, unless the current save's avatar state ranks above
        /// NORMAL.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            if (DalviLin.mGame.GetCurrentSave().GetAvatarState() > THAvatarState.NORMAL)
            {
                return new THAmashilama(content, npcData, position, mapObject);
            }
            else
            {
                return null;
            }
        }

        public THAmashilama(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
        : base(content, npcData, position, mapObject) 
        {
            // Reassigns the parameter to the map object's center. That point, not the position
            // passed in, becomes mStartPos.
            position = mapObject.GetBounds().Center;
            
            mSprite.PlayAnimation("BodyIdle", true);
            // The map object's horizontal flip decides the starting facing: flipped faces left,
            // otherwise right.
            if (mapObject.mFlipH)
            {
                mFacing = THFacingDirs.Left;
            }
            else 
            {
                mFacing = THFacingDirs.Right;
            }
            mSprite.SetFacing(mFacing);
            mStartPos = position;
            mPosition = new Vector2(19269, 4676);
            mSprite.SetPosition(mPosition);
            mState = THAmashilamaState.IDLE;

            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
            mBattleBounds = room.GetPixelBoundsF();
            // A negative inflate shrinks the rectangle by 48 pixels on each side, leaving the
            // margin that ATTRACT clamps against.
            mBattleBounds.Inflate(-48, -48);

            // Both flagella start at the body's Flagella attachment point. The right one is a
            // mirrored copy of the left.
            Vector2 Muzzle0 = mSprite.GetAttachmentPoint("Flagella");

            mFlagellaSpriteLeft = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mFlagellaSpriteLeft.PlayAnimation("FlagellaIdle", true);
            mFlagellaSpriteLeft.SetPosition(Muzzle0);
            mFlagellaSpriteRight = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mFlagellaSpriteRight.PlayAnimation("FlagellaIdle", true);
            mFlagellaSpriteRight.SetPosition(Muzzle0);
            mFlagellaSpriteRight.SetFlip(SpriteEffects.FlipHorizontally);

            // The goo projectile and the leap sprite share the body's sprite data and stay hidden
            // until SpawnGoo or BeginIndraLeap shows them.
            mGooSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mGooSprite.PlayAnimation("GooProj", true);
            mGooSprite.SetPosition(Vector2.Zero);
            mGooSprite.SetVisible(false);

            mIndraLeapSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mIndraLeapSprite.PlayAnimation("IndraLeap", true);
            mIndraLeapSprite.SetPosition(Vector2.Zero);
            mIndraLeapSprite.SetVisible(false);

            // Creates one goo shell per switch up front and adds each to the room at once, so
            // SPAWN_GOO only has to call Spawn on the shell whose index matches the valve.
            for (int i = 0; i < NUM_SWITCHES; ++i)
            {
                THAmashilamaGooShell gooShell = (THAmashilamaGooShell)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetContent(),
                    null, "AmashilamaGooShell", Vector2.Zero, false, false);
                room.AddNPCImmediate(gooShell);
                mGooShells.Add(gooShell);
            }

            // Creates the energy cages the same way, one per switch, with the same index-to-valve
            // pairing.
            for (int i = 0; i < NUM_SWITCHES; ++i)
            {
                THAmashilamaEnergyCage energyCage =
                    (THAmashilamaEnergyCage)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetContent(),
                    null, "AmashilamaEnergyCage", Vector2.Zero, false, false);
                room.AddNPCImmediate(energyCage);
                mEnergyCages.Add(energyCage);
            }

            mSpellWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("AmashilamaSpellProj");

            // Each of the eight lasers gets its own violet muzzle flash, taken from the spell
            // weapon's sprite data and positioned each frame at a flagellum attachment point.
            for (int i = 0; i < mLaserWeapons.Length; ++i)
            {
                mLaserWeapons[i] = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(content, "AmashilamaLaser") as THNPCLaser;
                mLaserWeapons[i].mLaser.SetColor(Color.Violet);
                mLaserMuzzleSprites[i] = new THSprite(mSpellWeapon.GetSpriteData(), mSpellWeapon.GetSpriteTexture());
                mLaserMuzzleSprites[i].PlayAnimation("LaserMuzzleFlash", true);
                mLaserMuzzleSprites[i].SetTint(Color.Violet);
            }

            mLaserTargetSprite = new THSprite(mSpellWeapon.GetSpriteData(), mSpellWeapon.GetSpriteTexture());
            mLaserTargetSprite.PlayAnimation("LaserMuzzleFlash", true);
            mLaserTargetSprite.SetTint(Color.Violet);

            // The bolt uses the texture's height as its width argument.
            Texture2D boltTexture = content.Load<Texture2D>("Art/Textures/Effects/AmashilamaBolt");
            mLightningBolt = new THLightningBolt(null, content, boltTexture, boltTexture.Height, null, null, null);
            mLightningBolt.SetVisible(false);
            mLightningGunSound = DalviLin.mGame.mAudio.mLightningGunSound;
            // The looped sound is started and then paused at once, so the later Resume calls in
            // SpawnEnergyCage and MoveToCageAttackPosition restart it without creating it again.
            mLightningGunSound.SetLooped(true);
            mLightningGunSound.Play(mPosition);
            mLightningGunSound.Pause();
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Fetches the spell weapon again on every room entry.
            mSpellWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("AmashilamaSpellProj");

            // On a save where this fight is complete, the boss is placed at the cage position and
            // shown strangling, with no state change, so it stays IDLE.
            if (DalviLin.mGame.GetCurrentSave().IsCompleted("Amashilama"))
            {
                string cagePosStr = "AmashilamaCagePos";
                var cageRegions = DalviLin.GetGameplay().GetCurrentRoom().GetGenericRegionsMatching(cagePosStr);
                // Takes the first matching region, so the room must contain at least one region
                // named AmashilamaCagePos.
                THGenericRegion cageRegion = cageRegions[0];
                SetPosition(cageRegion.GetBounds().GetCenter());
                mSprite.PlayAnimation("StrangleLoop", true);
            }
        }

        internal override void OnAddedToRoom(THRoom room)
        {
            // Stores the room before the base call so GetVisualBounds can use it from then on.
            mRoom = room;
            base.OnAddedToRoom(room);
        }

        public override void Shutdown()
        {
            // Shuts down and drops all eight lasers, then the bolt, before the base shutdown.
            for (int i = 0; i < mLaserWeapons.Length; ++i)
            {
                mLaserWeapons[i].Shutdown();
                mLaserWeapons[i] = null;
            }

            if (mLightningBolt != null)
            {
                mLightningBolt.Shutdown();
                mLightningBolt = null;
            }

            base.Shutdown();
        }

        /// <summary>
        /// Sets the facing on the sprite as well as passing it to the base.
        /// </summary>
        internal override void SetFacing(THFacingDirs facing)
        {
            mSprite.SetFacing(facing);
            base.SetFacing(facing);
        }

        internal override void UpdatePowerState(bool doFade, string switchName)
        {
            // The battle triggers only on the first power change whose switch save data reads on,
            // while mSwitches is still null and the fight is not completed.
            bool completed = DalviLin.mGame.GetCurrentSave().IsCompleted("Amashilama");
            if (mSwitches == null && completed == false)
            {
                THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData(switchName);
                if (switchData != null && switchData.mOnOff == true)
                {
                    mSwitches = new HashSet<THSwitch>();
                    THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
                    List<DalviLinObject> npcs = room.GetNPCs();

                    // Collects every NPC whose name starts with FuelValve except the switch that
                    // was just turned on. Those are the valves the boss will visit.
                    foreach (DalviLinObject npc in npcs)
                    {
                        string name = npc.GetName();
                        if (name == switchName)
                        {
                        }
                        else
                        {
                            if (name.StartsWith("FuelValve"))
                            {
                                mSwitches.Add((THSwitch)npc);
                            }
                        }
                    }

                    // Resets the watch timers before entering PAUSE1. Control and invulnerability
                    // are taken from the hero until the monologue ends in DIALOGUE2.
                    mNukeWatchTicks = 0;
                    mPauseTicks = 0;
                    mState = THAmashilamaState.PAUSE1;
                    DalviLin.GetGameplay().SetIsFinalBattle(true);
                    DalviLin.GetGameplay().GetHero().SetInputPaused(true);
                    DalviLin.GetGameplay().GetHero().SetInvulnerable(true);
                    // The last character of the switch name picks the dialogue spot. For example,
                    // FuelValve2 leads to the region AmashilamaPos2, whose center becomes
                    // mDialoguePosition.
                    string switchEnd = switchName.Substring(switchName.Length - 1);
                    string posName = "AmashilamaPos" + switchEnd;
                    var regions = room.GetGenericRegionsMatching(posName);
                    THGenericRegion region = regions[0];
                    mDialoguePosition = region.GetBounds().GetCenter();
                }
            }

            base.UpdatePowerState(doFade, switchName);
        }

        /// <summary>
        /// Returns the whole room's pixel bounds rather than a box around the body, using the
        /// stored room when there is one and the current room otherwise.
        /// </summary>
        public override RectangleF GetVisualBounds()
        {
            if (mRoom != null)
            {
                return mRoom.GetPixelBoundsF();
            }
            return DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();
        }

        /// <summary>
        /// Returns WOUNDED in every case. Health is not reduced here, and damage only feeds the
        /// stun total.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            int damage = weapon.GetDamage();
            if (damage > 0 && mHurtSound != null)
            {
                mHurtSound.Play(mPosition);
            }
            mDamageFlashFrames = 20;
            mStunDamage += damage;

            // A stun can start only in ATTRACT, FIRE_SPELL, SPAWN_ENERGY_CAGE, BEGIN_FIRE_LASERS
            // or FIRE_LASERS. In any other state the total keeps growing, so the first hit after
            // returning to one of these states stuns at once.
            if (mStunDamage >= STUN_HP)
            {
                bool ok = false;
                switch (mState)
                {
                    case THAmashilamaState.ATTRACT:
                    case THAmashilamaState.FIRE_SPELL:
                        ok = true;
                        break;
                    // Interrupting cage creation hides the bolt and pauses its sound. Without this
                    // they would stay active during the stun.
                    case THAmashilamaState.SPAWN_ENERGY_CAGE:
                        ok = true;
                        mLightningBolt.SetVisible(false);
                        mLightningGunSound.Pause();
                        break;
                    // Interrupting a laser attack ends it through EndFireLasers. That sets the
                    // attack cooldown, but the state is overwritten with STUN just below.
                    case THAmashilamaState.BEGIN_FIRE_LASERS:
                    case THAmashilamaState.FIRE_LASERS:
                        ok = true;
                        EndFireLasers();
                        break;
                    default:
                        ok = false;
                        break;
                }

                if (ok)
                {
                    mSprite.PlayAnimation("Stun", false);
                    PlayAdditionalSound("Stun", mPosition, 1);
                    mState = THAmashilamaState.STUN;
                    mStunTicks = 0;
                    // Only cages that are fully formed are dissolved. The STUN handler can then
                    // cage those switches again through FindUnprotectedSwitch.
                    for (int i = 0; i < mEnergyCages.Count; ++i)
                    {
                        if (mEnergyCages[i].GetState() == THAmashilamaEnergyCageState.FORMED)
                        {
                            mEnergyCages[i].Dissolve();
                        }
                    }
                }
            }

            return THDamageResult.WOUNDED;
        }

        private void FocusOnNuke()
        {
            THNPC npc = DalviLin.GetGameplay().GetCurrentRoom().GetNPC("Nuke");
            THNuclearBomb nuke = (THNuclearBomb)npc;
            // Moves the camera to the room's NPC named Nuke over 60 ticks, the value of
            // SPELL_COOLDOWN_TICKS.
            DalviLin.GetGameplay().GetCamera().TransitionTo(nuke.GetSprite(), SPELL_COOLDOWN_TICKS);
        }

        private void FocusOnAmashilama()
        {
            DalviLin.GetGameplay().GetCamera().TransitionTo(mSprite, PAUSE1_TICKS);
        }

        private void FocusOnHero()
        {
            DalviLin.GetGameplay().GetCamera().TransitionTo(DalviLin.GetGameplay().GetHero().GetSprite(), PAUSE1_TICKS);
        }

        /// <summary>
        /// Chooses the nearest remaining valve by distance to a hover point GOO_SPAWN_HEIGHT above
        /// its top center. With a strict less-than, equal distances keep the first one found in the
        /// HashSet. The chosen valve is removed, and the travel time is distance / TRAVEL_SPEED,
        /// for example 300 pixels / 5 = 60 ticks.
        /// </summary>
        private void MoveToNextSwitch()
        {
            mState = THAmashilamaState.MOVE_TO_NEXT_SWITCH;
            mStartPos = mPosition;
            mCurrentSwitch = null;
            float bestDistance = float.MaxValue;
            foreach (THSwitch s in mSwitches)
            {
                Vector2 targetPosition = s.GetBoundingRect().GetTopCenter();
                targetPosition.Y -= GOO_SPAWN_HEIGHT;
                Vector2 targetDir = targetPosition - mPosition;
                float distance = targetDir.Length();
                if (distance < bestDistance)
                {
                    mCurrentSwitch = s;
                    bestDistance = distance;
                    mTargetPosition = targetPosition;
                }
            }

            // With no valves left, mCurrentSwitch stays null, and the MOVE_TO_NEXT_SWITCH handler
            // switches to IDLE.
            if (mCurrentSwitch != null)
            {
                mSwitches.Remove(mCurrentSwitch);
                mTotalTravelTicks = bestDistance / TRAVEL_SPEED;
                mTravelTicks = 0;
                
                // Faces the valve's position, not the hover point, though both share roughly the
                // same X.
                if (mCurrentSwitch.GetPosition().X < mPosition.X)
                {
                    SetFacing(THFacingDirs.Left);
                }
                else
                {
                    SetFacing(THFacingDirs.Right);
                }
            }
        }

        /// <summary>
        /// Glides at TALKING_SPEED while the monologue plays. For example, 150 pixels / 3 = 50
        /// ticks.
        /// </summary>
        private void MoveToDialogue2Position()
        {
            mState = THAmashilamaState.DIALOGUE2;
            mStartPos = mPosition;
            Vector2 diff = mDialoguePosition - mStartPos;
            float distance = diff.Length();
            mTotalTravelTicks = distance / TALKING_SPEED;
            mTravelTicks = 0;

            if (mDialoguePosition.X < mPosition.X)
            {
                SetFacing(THFacingDirs.Left);
            }
            else
            {
                SetFacing(THFacingDirs.Right);
            }
        }

        /// <summary>
        /// The goo starts at the boss's position falling at GOO_START_SPEED. The SPAWN_GOO handler
        /// then speeds it up and checks it against the current valve.
        /// </summary>
        private void SpawnGoo()
        {
            mState = THAmashilamaState.SPAWN_GOO;
            mGooSprite.SetVisible(true);
            mGooSprite.SetPosition(mPosition);
            mGooVelocity = Vector2.UnitY * GOO_START_SPEED;
            PlayAdditionalSound("SpawnGoo", mPosition, 1);
        }

        /// <summary>
        /// Checks capsules in order FuelCapsule1 to FuelCapsule4 and returns the valve of the first
        /// one that still has fuel, whose goo shell is dying or dead, and whose cage is not formed.
        /// Lower numbers win, and null means nothing is left to protect.
        /// </summary>
        private THSwitch FindUnprotectedSwitch()
        {
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
            for (int i = 0; i < mGooShells.Count; ++i)
            {
                string capsuleName = "FuelCapsule" + (i + 1);
                THNuclearFuelCapsule capsule = (THNuclearFuelCapsule)room.GetNPC(capsuleName);

                if (capsule.GetFuelLevel() > 0 &&
                    mGooShells[i].IsDyingOrDead() &&
                    mEnergyCages[i].GetState() != THAmashilamaEnergyCageState.FORMED)
                {
                    string switchName = "FuelValve" + (i + 1);
                    THSwitch fuelSwitch = (THSwitch)room.GetNPC(switchName);
                    return fuelSwitch;
                }
            }

            return null;
        }

        /// <summary>
        /// Starts a chain: the SPAWN_ENERGY_CAGE handler waits ENERGY_CAGE_FORM_FRAMES, then cages
        /// the next unprotected switch or returns to ATTRACT.
        /// </summary>
        private void SpawnEnergyCage(THSwitch fuelSwitch)
        {
            mLaserFireTicks = 0;
            mState = THAmashilamaState.SPAWN_ENERGY_CAGE;
            mEnergyCageFormTicks = 0;
            
            // Plays ToFire once, then loops FireLoop while the lightning is shown.
            mSprite.PlayAnimation("ToFire", true);
            mSprite.QueueAnimation("FireLoop");
            mLightningBolt.SetVisible(true);
            mLightningBolt.SetZigZagScale(LIGHTNING_START_SCROLL_RATE);
            mLightningGunSound.Play(mPosition);
            mLightningGunSound.Resume();

            string switchStr = fuelSwitch.GetName();
            // The switch's last character is its number. For example, FuelValve4 gives cage index
            // 3. A name that does not end in a digit makes int.Parse throw.
            int switchNum = int.Parse(switchStr.Substring(switchStr.Length - 1));
            int cageIndex = switchNum - 1;
            THCollidable worldBounds = fuelSwitch.GetWorldCollisionBounds();
            THAmashilamaEnergyCage cage = mEnergyCages[cageIndex];
            cage.Spawn(fuelSwitch, fuelSwitch.GetPosition());
            // Aims the bolt at the center of the cage sprite's hurt bounds. It stays there until
            // another cage or the hero's attachment point replaces it.
            mLightningTarget = cage.GetSprite().GetWorldHurtBounds().mCenter;

            if (worldBounds.mCenter.X < mPosition.X)
            {
                SetFacing(THFacingDirs.Left);
            }
            else
            {
                SetFacing(THFacingDirs.Right);
            }
        }

        /// <summary>
        /// Only starts the cast animation. The projectile leaves in the FIRE_SPELL handler on the
        /// first animation frame flagged FIRE.
        /// </summary>
        private void BeginFireSpell()
        {
            mState = THAmashilamaState.FIRE_SPELL;
            mSprite.PlayAnimation("BodyCastSpell", true);
            mSprite.QueueAnimation("BodyIdle");
            PlayAdditionalSound("Chargeup", mSprite.GetAttachmentPoint("Muzzle0"), 1);
        }

        /// <summary>
        /// Returns to ATTRACT with the spell cooldown, so the next attack waits at least 60 ticks.
        /// </summary>
        private void EndFireSpell()
        {
            mState = THAmashilamaState.ATTRACT;
            mCooldownTicks = SPELL_COOLDOWN_TICKS;
        }

        /// <summary>
        /// The flagella begin their emerge animation. BEGIN_FIRE_LASERS waits for the left one to
        /// finish before FireLasers aims.
        /// </summary>
        private void BeginFireLasers()
        {
            mState = THAmashilamaState.BEGIN_FIRE_LASERS;
            mSprite.SetPaused(false);
            mFlagellaEnabled = true;
            mFlagellaSpriteLeft.PlayAnimation("FlagellaEmerge", true);
            mFlagellaSpriteRight.PlayAnimation("FlagellaEmerge", true);
        }

        /// <summary>
        /// Aims once, at the hero's position at this moment, along the line from the Flagella
        /// attachment point to the hero. The sweep runs from 160 pixels short of the hero to 160
        /// beyond. If the two points coincide, the line falls back to +X.
        /// </summary>
        private void FireLasers()
        {
            mFlagellaSpriteLeft.PlayAnimation("FlagellaIdle", true);
            mFlagellaSpriteRight.PlayAnimation("FlagellaIdle", true);
            Vector2 playerPos = DalviLin.GetGameplay().GetHero().GetWorldHurtBounds().mCenter;
            Vector2 flagellaPosition = mSprite.GetAttachmentPoint("Flagella");
            Vector2 dir = playerPos - flagellaPosition;
            float length = dir.Length();

            if (length > 0)
            {
                dir /= length;
            }
            else
            {
                dir = Vector2.UnitX;
            }
            mLaserTargetStart = playerPos - dir * LASER_STROKE_LENGTH * 1;
            mLaserTargetEnd = playerPos + dir * LASER_STROKE_LENGTH;
            mState = THAmashilamaState.FIRE_LASERS;
            // Setting the timer to 90 turns the lasers on: UpdateInternal treats any positive
            // value as firing and counts it down in FIRE_LASERS.
            mLaserFireTicks = LASER_FIRE_TICKS;
            if (mLaserWeapons[0].GetFireSoundEffect() != null)
            {
                mLaserWeapons[0].GetFireSoundEffect().Play(mSprite.GetAttachmentPoint("Muzzle0"));
            }
        }

        /// <summary>
        /// Zeroes the timer so the lasers switch off on the next update, and retracts the flagella.
        /// They stay drawn until the retract animation finishes.
        /// </summary>
        private void EndFireLasers()
        {
            mLaserFireTicks = 0;
            mState = THAmashilamaState.ATTRACT;
            mCooldownTicks = LASER_COOLDOWN_TICKS;
            mFlagellaSpriteLeft.PlayAnimation("FlagellaRetract", true);
            mFlagellaSpriteRight.PlayAnimation("FlagellaRetract", true);
        }

        internal THAmashilamaState GetState()
        {
            return mState;
        }

        /// <summary>
        /// Called from outside the class. Each call moves the attack mix in ATTRACT one step toward
        /// lasers only.
        /// </summary>
        internal void OnCapsuleDrained()
        {
            ++mCapsulesDrained;
        }

        /// <summary>
        /// Only the first shell destroyed enables its switch. Every later one starts caging, which
        /// can move the boss out of ATTRACT in the middle of an attack.
        /// </summary>
        internal void OnGooShellDestroyed(THAmashilamaGooShell gooShell, THSwitch fuelSwitch)
        {
            if (mGooShellsDestroyed == 0)
            {
                fuelSwitch.SetEnabled(true);
            }
            else
            {
                SpawnEnergyCage(fuelSwitch);
            }
            ++mGooShellsDestroyed;
        }

        /// <summary>
        /// Begins the scripted ending: the hero is locked facing left, made invulnerable and put in
        /// a cage, and any emerging or idle flagella are retracted. BEGIN_INDRA_CAGE_ATTACK then
        /// waits for the body's ToFire animation to finish.
        /// </summary>
        internal void BeginCageAttack()
        {
            mSprite.PlayAnimation("ToFire", true);
            if (mFlagellaSpriteLeft.GetCurrentAnimationName() == "FlagellaEmerge" ||
                mFlagellaSpriteLeft.GetCurrentAnimationName() == "FlagellaIdle")
            {
                mFlagellaSpriteLeft.PlayAnimation("FlagellaRetract", true);
                mFlagellaSpriteRight.PlayAnimation("FlagellaRetract", true);
            }
            mLaserFireTicks = 0;

            THHero hero = DalviLin.GetGameplay().GetHero();
            hero.SetFacing(THFacingDirs.Left);
            hero.SetInputPaused(true);
            hero.SetInvulnerable(true);
            hero.EnterEnergyCage();
            PlayAdditionalSound("SpawnEnergyCage", hero.GetPosition(), 1);

            mPauseTicks = 0;
            mState = THAmashilamaState.BEGIN_INDRA_CAGE_ATTACK;
        }

        /// <summary>
        /// The trip's duration comes from the hero's distance to IndraCagePos at CAGE_SPEED, and
        /// the boss and the hero both use the same t. For example, 120 pixels takes 120 ticks, and
        /// both arrive together however far the boss itself has to go.
        /// </summary>
        internal void MoveToCageAttackPosition()
        {
            mSprite.PlayAnimation("FireLoop", true);
            mLightningBolt.SetVisible(true);
            mLightningBolt.SetZigZagScale(LIGHTNING_START_SCROLL_RATE);
            mLightningGunSound.Play(mPosition);
            mLightningGunSound.Resume();

            string amashilamaPosStr = "AmashilamaCagePos";
            var amashilamaPosRegions = DalviLin.GetGameplay().GetCurrentRoom().GetGenericRegionsMatching(amashilamaPosStr);
            THGenericRegion amashilamaPosRegion = amashilamaPosRegions[0];
            // Overwrites the dialogue position with the cage-attack spot, since that field is the
            // boss's destination while this state lasts.
            mDialoguePosition = amashilamaPosRegion.GetBounds().GetCenter();

            string indraPosStr = "IndraCagePos";
            var indraPosRegions = DalviLin.GetGameplay().GetCurrentRoom().GetGenericRegionsMatching(indraPosStr);
            THGenericRegion indraPosRegion = indraPosRegions[0];
            mIndraCagePosition = indraPosRegion.GetBounds().GetCenter();
            mState = THAmashilamaState.MOVE_TO_INDRA_CAGE_ATTACK_POSITION;
            mStartPos = mPosition;
            mIndraCageStartPos = DalviLin.GetGameplay().GetHero().GetPosition();
            Vector2 diff = mIndraCagePosition - mIndraCageStartPos;
            float distance = diff.Length();
            mTotalTravelTicks = distance / CAGE_SPEED;
            mTravelTicks = 0;
            SetFacing(THFacingDirs.Right);
        }

        /// <summary>
        /// Starts the battle song and plays the leap animation at the boss's position. The jump
        /// sound is placed 80 pixels left of the top center of the boss's collision bounds.
        /// </summary>
        private void BeginIndraLeap()
        {

            DalviLin.mGame.mAudio.PlaySong("AV2_11Battle", true, 0, 0);

            mState = THAmashilamaState.ORIGINAL_INDRA_LEAP;
            mIndraLeapSprite.PlayAnimation("IndraLeap", true);
            mIndraLeapSprite.SetPosition(mPosition);
            mIndraLeapSprite.SetVisible(true);

            Vector2 worldTopCenter = GetWorldCollisionBounds().GetTopCenter();
            worldTopCenter.X -= 80;
            DalviLin.GetGameplay().GetIndra().GetJumpSound().Play(worldTopCenter);
        }

        /// <summary>
        /// When the leap finishes, this ends the lightning, frees the hero from the cage and opens
        /// the strangle dialogue. Input returns only after that dialogue ends.
        /// </summary>
        private void BeginStrangle()
        {
            FocusOnAmashilama();

            mLightningBolt.SetVisible(false);
            mLightningGunSound.Pause();
            mIndraLeapSprite.SetVisible(false);
            mSprite.PlayAnimation("StrangleLoop", true);

            DalviLin.GetGameplay().GetHero().ExitEnergyCage();
            PlayAdditionalSound("DissolveEnergyCage", DalviLin.GetGameplay().GetHero().GetPosition(), 1);

            mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_StrangleDialogue", DalviLin.GetGameplay().GetContent(), null);
            DalviLin.mGame.AddUIState(mDialogue);

            mState = THAmashilamaState.STRANGLE_DIALOGUE;
        }

        /// <summary>
        /// Runs every frame the bolt is visible. It stretches the bolt from the Muzzle0 attachment
        /// point to mLightningTarget and places the looped sound at the midpoint between them.
        /// </summary>
        internal void UpdateLightning(float elapsedFrames)
        {
            Vector2 lightningStart = mSprite.GetAttachmentPoint("Muzzle0");
            float lerp = 1;
            float scrollRate = MathHelper.Lerp(LIGHTNING_START_SCROLL_RATE, LIGHTNING_END_SCROLL_RATE, lerp);

            Vector2 newDir = mLightningTarget - lightningStart;
            newDir = Vector2.Normalize(newDir);

            mLightningBolt.SetStartPos(lightningStart);
            mLightningBolt.SetEndPos(mLightningTarget);
            mLightningBolt.SetScrollRate(scrollRate);
            mLightningBolt.Update(elapsedFrames, null);
            mLightningGunSound.SetPosition((lightningStart + mLightningTarget) * 0.5f);
        }

        /// <summary>
        /// Skips all behavior while the boss is dead, dying or paused. The base update still runs
        /// every call with the unchanged frame count.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            float appElapsedFrames = elapsedFrames;

            if (mIsAlive && !mPaused && !mIsDying)
            {
                elapsedFrames *= 1;
                mTotalElapsedFrames += elapsedFrames;
                Vector2 targetPosition = mPosition;
                Vector2 targetAttack = Vector2.Zero;

                // Without a target, targetPosition is the boss's own position and targetAttack is
                // zero. ATTRACT then stops all movement and never passes its facing test.
                THCharacter target = GetTargetEnemy();
                if (target != null)
                {
                    THCollidable targetBounds = target.GetWorldHurtBounds();
                    targetPosition = targetBounds.GetCenter();
                    targetAttack = targetPosition - mPosition;
                }

                THHero hero = DalviLin.GetGameplay().GetHero();
                Vector2 muzzle = mSprite.GetAttachmentPoint("Muzzle0");
                Vector2 attachPoint, dir, laserTarget;
                bool laserOn;
                float angle, lerp;
                THCollidable laserPosition;

                switch (mState)
                {
                    // PAUSE1 holds 30 ticks, then moves the camera to the bomb.
                    case THAmashilamaState.PAUSE1:
                        mPauseTicks += elapsedFrames;
                        if (mPauseTicks >= PAUSE1_TICKS)
                        {
                            FocusOnNuke();
                            mState = THAmashilamaState.WATCH_NUKE_FUELING;
                        }
                        break;
                    // The comparison is strict, so the boss enters only after more than 240 ticks
                    // of watching.
                    case THAmashilamaState.WATCH_NUKE_FUELING:
                        mNukeWatchTicks += elapsedFrames;
                        if (mNukeWatchTicks > NUKE_WATCH_TICKS)
                        {
                            // Teleports the boss to mStartPos, turns on the MeridianDoorPower
                            // switch and moves the camera to the boss as the entrance dialogue
                            // opens.
                            SetPosition(mStartPos);
                            DalviLin.mGame.mAudio.PlaySong("AV2_10BattleLooped", true, 0, 0);
                            mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_AmashilamaEnters", DalviLin.GetGameplay().GetContent(), null);
                            if (mDialogue != null)
                            {
                                DalviLin.mGame.AddUIState(mDialogue);
                            }
                            THSwitch meridian = (THSwitch)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("MeridianDoorPower");
                            meridian.SetOnOff(true);
                            FocusOnAmashilama();
                            mState = THAmashilamaState.DIALOGUE1;
                        }
                        break;
                    case THAmashilamaState.DIALOGUE1:
                        if (mDialogue == null || mDialogue.IsFinished())
                        {
                            MoveToNextSwitch();
                        }
                        break;
                    // t goes from 0 to 1 over the trip, and SmoothStep eases both its start and
                    // its end. For example, at 30 of 60 ticks t is 0.5, halfway. Reaching 1 snaps
                    // the boss to the target and drops the goo.
                    case THAmashilamaState.MOVE_TO_NEXT_SWITCH:
                        if (mCurrentSwitch != null)
                        {
                            mTravelTicks += elapsedFrames;
                            float t = mTravelTicks / mTotalTravelTicks;
                            t = Math.Min(t, 1);
                            if (t < 1)
                            {
                                mPosition = Vector2.SmoothStep(mStartPos, mTargetPosition, t);
                            }
                            else
                            {
                                SpawnGoo();
                                mPosition = mTargetPosition;
                            }
                        }
                        else
                        {
                            mState = THAmashilamaState.IDLE;
                        }
                        break;
                    case THAmashilamaState.SPAWN_GOO:
                        {
                            // The speed is capped at GOO_MAX_SPEED. From 1 at one frame per update
                            // it goes 1.75, then 2.5, then stays at 3.
                            mGooVelocity.Y += 0.75f * elapsedFrames;
                            if (mGooVelocity.Y > GOO_MAX_SPEED)
                            {
                                mGooVelocity.Y = GOO_MAX_SPEED;
                            }
                            Vector2 gooPos = mGooSprite.GetPosition();
                            gooPos += (mGooVelocity * elapsedFrames);
                            mGooSprite.SetPosition(gooPos);
                            THCollidable gooRect = mCurrentSwitch.GetWorldCollisionBounds();
                            // The hit box is the switch's collision box moved up 16 pixels and
                            // made twice as tall, so the goo lands from above.
                            gooRect.InitFromRectangle(new RectangleF(gooRect.GetLeft(), gooRect.GetTop() - 16, gooRect.GetWidth(), gooRect.GetHeight() * 2));
                            laserPosition = mGooSprite.GetWorldCollisionBounds();
                            if (laserPosition.Intersects(gooRect))
                            {
                                string switchStr = mCurrentSwitch.GetName();
                                // The valve number picks the matching shell. For example,
                                // FuelValve1 spawns shell 0, with the boss passed in so the shell
                                // can report back.
                                int switchNum = int.Parse(switchStr.Substring(switchStr.Length - 1));
                                int moveIndex = switchNum - 1;
                                mGooShells[moveIndex].Spawn(mCurrentSwitch, mCurrentSwitch.GetPosition(), this);
                                mGooSprite.SetVisible(false);
                                mSwitchPauseTicks = 0;
                                mState = THAmashilamaState.PAUSE2;
                            }

                            break;
                        }
                    case THAmashilamaState.PAUSE2:
                        mSwitchPauseTicks += elapsedFrames;
                        if (mSwitchPauseTicks >= SWITCH_PAUSE_TICKS)
                        {
                            // After the last valve gets its shell, the monologue starts and the
                            // boss glides to its dialogue spot. Otherwise it heads to the next
                            // valve.
                            if (mSwitches.Count == 0)
                            {
                                mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_AmashilamaMonologue", DalviLin.GetGameplay().GetContent(), null);
                                if (mDialogue != null)
                                {
                                    DalviLin.mGame.AddUIState(mDialogue);
                                }
                                MoveToDialogue2Position();
                            }
                            else
                            {
                                MoveToNextSwitch();
                            }
                        }
                        break;
                    // Gliding and the dialogue run side by side. If the dialogue ends first,
                    // ATTRACT takes over before the boss arrives.
                    case THAmashilamaState.DIALOGUE2:
                        {
                            mTravelTicks += elapsedFrames;
                            float t = mTravelTicks / mTotalTravelTicks;
                            t = Math.Min(t, 1);
                            if (t < 1)
                            {
                                mPosition = Vector2.SmoothStep(mStartPos, mDialoguePosition, t);
                            }

                            if (mDialogue == null || mDialogue.IsFinished())
                            {
                                FocusOnHero();
                                mCurrentSwitch = null;
                                mState = THAmashilamaState.ATTRACT;
                                DalviLin.GetGameplay().GetHero().SetInputPaused(false);
                                DalviLin.GetGameplay().GetHero().SetInvulnerable(false);
                            }
                            break;
                        }
                    case THAmashilamaState.ATTRACT:
                        {
                            if (targetAttack != Vector2.Zero)
                            {
                                // Hovers on the side of the hero the boss is already on. For
                                // example, with the hero at X 500 and the boss at 600, the goal is
                                // 620. If that lies outside the battle bounds, it flips to 380 on
                                // the other side.
                                Vector2 positionTarget = targetPosition;
                                if (targetAttack.X < 0)
                                {
                                    positionTarget.X += TARGET_X_DISTANCE;
                                }
                                else
                                {
                                    positionTarget.X -= TARGET_X_DISTANCE;
                                }
                                if (positionTarget.X > mBattleBounds.Right)
                                {
                                    positionTarget.X = targetPosition.X - TARGET_X_DISTANCE;
                                }
                                else if (positionTarget.X < mBattleBounds.Left)
                                {
                                    positionTarget.X = targetPosition.X + TARGET_X_DISTANCE;
                                }
                                // A vertical bob of radius 32, driven by the running frame total,
                                // is added to the goal height.
                                Vector2 waveMotion = ComputeWaveMotion(mTotalElapsedFrames, 0, WAVE_PER_BEAT, WAVE_PER_BEAT, RADIUS, RADIUS);
                                positionTarget.Y += waveMotion.Y;

                                // Steers the Muzzle0 attachment point, not the body's position,
                                // toward the goal.
                                Vector2 positionDiff = positionTarget - muzzle;
                                float tDist = positionDiff.Length();
                                Vector2 tDir;
                                if (tDist > 0)
                                {
                                    tDir = positionDiff / tDist;
                                }
                                else
                                {
                                    tDir = Vector2.Zero;
                                }
                                // The cap is the larger of MAX_SPEED and the speed before this
                                // frame's push. Speed can rise only to 3 but is never cut by this
                                // cap. For example, 2.98 plus 0.075 is clipped back to 3.
                                float maxSpeed;
                                if (mVelocity != Vector2.Zero)
                                {
                                    maxSpeed = Math.Max(MAX_SPEED, mVelocity.Length());
                                }
                                else
                                {
                                    maxSpeed = MAX_SPEED;
                                }
                                Vector2 acceleration = tDir * ACCELERATION * elapsedFrames;
                                mVelocity += acceleration;
                                float speed = Math.Min(maxSpeed, mVelocity.Length());
                                if (speed != 0)
                                {
                                    Vector2 norm = Vector2.Normalize(mVelocity);
                                    mVelocity = norm * speed;
                                }
                            }
                            else
                            {
                                mVelocity = Vector2.Zero;
                            }

                            THCollidable localBounds = GetLocalCollisionBounds();
                            RectangleF bounds = localBounds.CreateBoundingRect();
                            THCollisionResults collisionResults;
                            // The tile check runs with the velocity just computed. A side hit
                            // turns the whole speed vertical and a top or bottom hit turns it
                            // horizontal, keeping the sign of the remaining axis. If that axis was
                            // zero, Math.Sign gives 0 and the velocity becomes zero.
                            if (THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, bounds, mVelocity, elapsedFrames, false, true, out collisionResults))
                            {
                                if ((collisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                {
                                    float speed = mVelocity.Length();
                                    mVelocity.X = 0;
                                    mVelocity.Y = Math.Sign(mVelocity.Y) * speed;
                                }
                                else if ((collisionResults.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                                {
                                    float speed = mVelocity.Length();
                                    mVelocity.Y = 0;
                                    mVelocity.X = Math.Sign(mVelocity.X) * speed;
                                }
                            }

                            // Takes the new position from the collision results whether or not a
                            // collision was reported, then clamps it inside the battle bounds.
                            mPosition = collisionResults.mNewPosition;

                            mPosition.X = MathHelper.Clamp(mPosition.X, mBattleBounds.X, mBattleBounds.Right);
                            mPosition.Y = MathHelper.Clamp(mPosition.Y, mBattleBounds.Y, mBattleBounds.Bottom);

                            // Facing uses the position after moving, while targetAttack was
                            // measured before moving. On a frame where the boss crosses the hero's
                            // X, the facing test below can fail, and the attack waits for a later
                            // frame.
                            if (mPosition.X <= targetPosition.X)
                            {
                                SetFacing(THFacingDirs.Right);
                            }
                            else
                            {
                                SetFacing(THFacingDirs.Left);
                            }

                            // The cooldown stops at zero and an attack is tried on every frame the
                            // boss faces the target. mAttackNum grows only on those attempts.
                            mCooldownTicks -= elapsedFrames;
                            if (mCooldownTicks <= 0)
                            {
                                mCooldownTicks = 0;
                                if ((mFacing == THFacingDirs.Left && targetAttack.X < 0) ||
                                    (mFacing == THFacingDirs.Right && targetAttack.X >= 0))
                                {
                                    // Zero or one capsules drained gives spells only. Two
                                    // alternates, with lasers on odd attempts. Three fires lasers
                                    // on three attempts out of every four and a spell when
                                    // mAttackNum is a multiple of 4. Four gives lasers only.
                                    switch (mCapsulesDrained)
                                    {
                                        case 0:
                                        case 1:
                                            BeginFireSpell();
                                            break;
                                        case 2:
                                            if ((mAttackNum & 1) == 1)
                                            {
                                                BeginFireLasers();
                                            }
                                            else
                                            {
                                                BeginFireSpell();
                                            }
                                            break;
                                        case 3:
                                            if ((mAttackNum & 3) != 0)
                                            {
                                                BeginFireLasers();
                                            }
                                            else
                                            {
                                                BeginFireSpell();
                                            }
                                            break;
                                        case 4:
                                            BeginFireLasers();
                                            break;
                                        // With more than four drained, no attack starts, yet the
                                        // cooldown stays at zero, so an attempt is counted on
                                        // every frame the boss faces the target.
                                        default:
                                            break;
                                    }
                                    ++mAttackNum;
                                }
                            }

                            break;
                        }
                    // Every 90 frames, the next unprotected switch is caged. When none is left,
                    // the bolt and its sound stop and the boss returns to ATTRACT with the shorter
                    // cage cooldown of 30.
                    case THAmashilamaState.SPAWN_ENERGY_CAGE:
                        mEnergyCageFormTicks += elapsedFrames;
                        if (mEnergyCageFormTicks >= ENERGY_CAGE_FORM_FRAMES)
                        {
                            THSwitch fuelSwitch = FindUnprotectedSwitch();
                            if (fuelSwitch != null)
                            {
                                SpawnEnergyCage(fuelSwitch);
                            }
                            else
                            {
                                mLightningBolt.SetVisible(false);
                                mLightningGunSound.Pause();
                                mSprite.PlayAnimation("ToFire", true);
                                mSprite.QueueAnimation("BodyIdle");
                                mState = THAmashilamaState.ATTRACT;
                                mCooldownTicks = CAGE_COOLDOWN_TICKS;
                            }
                        }
                        break;
                    // After more than 300 frames, the stun total and cooldown reset to zero, so
                    // the boss may attack as soon as it faces the hero again. If a shell has been
                    // destroyed, caging resumes first for switches left unprotected.
                    case THAmashilamaState.STUN:
                        mStunTicks += elapsedFrames;
                        if (mStunTicks > STUN_FRAMES)
                        {
                            mStunDamage = 0;
                            mCooldownTicks = 0;

                            if (mGooShellsDestroyed > 0)
                            {
                                THSwitch fuelSwitch = FindUnprotectedSwitch();
                                if (fuelSwitch != null)
                                {
                                    SpawnEnergyCage(fuelSwitch);
                                }
                                else
                                {
                                    mSprite.PlayAnimation("BodyIdle", false);
                                    mState = THAmashilamaState.ATTRACT;
                                }
                            }
                            else
                            {
                                mSprite.PlayAnimation("BodyIdle", false);
                                mState = THAmashilamaState.ATTRACT;
                            }
                        }
                        break;
                    // The spell fires once, on the first new frame of the cast animation flagged
                    // FIRE, aimed from the muzzle at the target's center.
                    case THAmashilamaState.FIRE_SPELL:
                        if (mSprite.IsNewFrame())
                        {
                            if (((THSprite)mSprite).GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            {
                                Vector2 dist = targetPosition - muzzle;
                                float length = dist.Length();
                                if (length > 0)
                                {
                                    dist /= length;
                                }
                                else
                                {
                                    dist = Vector2.UnitX;
                                }
                                angle = THUtil.GetAngleFromVector(dist);

                                mSpellWeapon.Fire(this, "Muzzle0", mAllegiance, angle);

                                EndFireSpell();
                            }
                        }
                        break;
                    // The laser sweep aims only after the left flagellum's emerge animation has
                    // finished.
                    case THAmashilamaState.BEGIN_FIRE_LASERS:
                        if (mFlagellaSpriteLeft.IsFinished())
                        {
                            FireLasers();
                        }
                        break;
                    // The countdown also moves the laser target, so the lasers sweep for exactly
                    // LASER_FIRE_TICKS before EndFireLasers.
                    case THAmashilamaState.FIRE_LASERS:
                        mLaserFireTicks -= elapsedFrames;
                        if (mLaserFireTicks <= 0)
                        {
                            mLaserFireTicks = 0;
                            EndFireLasers();
                        }
                        break;
                    // Through the cage-attack states, the bolt tracks the hero's AmashilamaTarget
                    // attachment point every frame.
                    case THAmashilamaState.BEGIN_INDRA_CAGE_ATTACK:
                        if (hero != null)
                        {
                            mLightningTarget = hero.GetSprite().GetAttachmentPoint("AmashilamaTarget");
                        }
                        if (mSprite.IsFinished())
                        {
                            MoveToCageAttackPosition();
                        }
                        break;
                    case THAmashilamaState.MOVE_TO_INDRA_CAGE_ATTACK_POSITION:
                        if (hero != null)
                        {
                            mLightningTarget = hero.GetSprite().GetAttachmentPoint("AmashilamaTarget");
                        }
                        // The hero is moved each frame along its own SmoothStep path. When t
                        // reaches 1 the cage monologue opens, and the last step is not snapped.
                        mTravelTicks += elapsedFrames;
                        {
                            float t = mTravelTicks / mTotalTravelTicks;
                            t = Math.Min(t, 1);
                            if (t < 1)
                            {
                                mPosition = Vector2.SmoothStep(mStartPos, mDialoguePosition, t);
                                Vector2 heroPos = Vector2.SmoothStep(mIndraCageStartPos, mIndraCagePosition, t);
                                DalviLin.GetGameplay().GetHero().SetPosition(heroPos);
                            }
                            else
                            {
                                mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_CageMonologue", DalviLin.GetGameplay().GetContent(), null);
                                DalviLin.mGame.AddUIState(mDialogue);
                                mState = THAmashilamaState.INDRA_CAGE_MONOLOGUE;
                            }
                        }
                        break;
                    // When the cage monologue ends, the leap begins.
                    case THAmashilamaState.INDRA_CAGE_MONOLOGUE:
                        if (hero != null)
                        {
                            mLightningTarget = hero.GetSprite().GetAttachmentPoint("AmashilamaTarget");
                        }
                        if (mDialogue == null || mDialogue.IsFinished())
                        {
                            BeginIndraLeap();
                        }
                        break;
                    // The leap sprite's animation finishing triggers the strangle.
                    case THAmashilamaState.ORIGINAL_INDRA_LEAP:
                        if (hero != null)
                        {
                            mLightningTarget = hero.GetSprite().GetAttachmentPoint("AmashilamaTarget");
                        }
                        if (mIndraLeapSprite.IsFinished())
                        {
                            BeginStrangle();
                        }
                        break;
                    // When the strangle dialogue ends, the camera returns to the hero, the hero
                    // gets input back and loses invulnerability, and the boss rests in STRANGLE.
                    case THAmashilamaState.STRANGLE_DIALOGUE:
                        if (mDialogue == null || mDialogue.IsFinished())
                        {
                            FocusOnHero();
                            DalviLin.GetGameplay().GetHero().SetInputPaused(false);
                            DalviLin.GetGameplay().GetHero().SetInvulnerable(false);
                            mState = THAmashilamaState.STRANGLE;
                        }
                        break;
                    // IDLE, STRANGLE and any unlisted state do nothing. The boss stays there until
                    // a callback or UpdatePowerState changes its state.
                    case THAmashilamaState.IDLE:
                        break;
                    case THAmashilamaState.STRANGLE:
                        break;
                    default:
                        break;
                }

                // The flagella stop drawing only once the retract animation has finished, so the
                // retraction is seen in full.
                if (mFlagellaEnabled)
                {
                    if (mFlagellaSpriteLeft.GetCurrentAnimationName() == "FlagellaRetract")
                    {
                        if (mFlagellaSpriteLeft.IsFinished())
                        {
                            mFlagellaEnabled = false;
                        }
                    }
                }

                // The body sprite is placed before the Flagella attachment point is read, so the
                // flagella follow this frame's position.
                mSprite.SetPosition(mPosition);
                attachPoint = mSprite.GetAttachmentPoint("Flagella");

                mFlagellaSpriteLeft.SetPosition(attachPoint);
                mFlagellaSpriteLeft.Update(elapsedFrames);
                mFlagellaSpriteRight.SetPosition(attachPoint);
                mFlagellaSpriteRight.Update(elapsedFrames);

                // Maps the remaining laser time onto the sweep. At 90 ticks the target is
                // mLaserTargetStart, at 45 it is the hero's position when the lasers were aimed,
                // and at 0 it is mLaserTargetEnd, which is also where the lasers rest while off.
                laserOn = mLaserFireTicks > 0;
                lerp = mLaserFireTicks / LASER_FIRE_TICKS;
                mLaserTarget = Vector2.Lerp(mLaserTargetEnd, mLaserTargetStart, lerp);

                // The lasers update only while mState comes before PAUSE3 in THAmashilamaState's
                // declared order. DrawWeapons uses the same test.
                if (mState < THAmashilamaState.PAUSE3)
                {
                    // Each of the left flagellum's four attachment points aims a laser at the
                    // shared target, with its length set to the exact distance. Coincident points
                    // fall back to +X with length 0.
                    for (int i = 0; i < 4; ++i)
                    {
                        attachPoint = mFlagellaSpriteLeft.GetAttachmentPoint(i);

                        dir = mLaserTarget - attachPoint;
                        float length = dir.Length();
                        if (length > 0)
                        {
                            dir /= length;
                        }
                        else
                        {
                            dir = Vector2.UnitX;
                        }
                        angle = THUtil.GetAngleFromVector(dir);

                        mLaserWeapons[i].SetLength(length);
                        mLaserWeapons[i].Update(elapsedFrames, laserOn, this, attachPoint, attachPoint, Vector2.Zero, angle, angle, SpriteEffects.None);
                        mLaserMuzzleSprites[i].SetPosition(attachPoint);
                        mLaserMuzzleSprites[i].Update(elapsedFrames);
                    }

                    // Same for the right flagellum, which fills laser slots 4 to 7.
                    for (int i = 0; i < 4; ++i)
                    {
                        attachPoint = mFlagellaSpriteRight.GetAttachmentPoint(i);

                        dir = mLaserTarget - attachPoint;
                        float length = dir.Length();
                        if (length > 0)
                        {
                            dir /= length;
                        }
                        else
                        {
                            dir = Vector2.UnitX;
                        }
                        angle = THUtil.GetAngleFromVector(dir);

                        mLaserWeapons[i + 4].SetLength(length);
                        mLaserWeapons[i + 4].Update(elapsedFrames, laserOn, this, attachPoint, attachPoint, Vector2.Zero, angle, angle, SpriteEffects.None);
                        mLaserMuzzleSprites[i + 4].SetPosition(attachPoint);
                        mLaserMuzzleSprites[i + 4].Update(elapsedFrames);
                    }

                    mLaserTargetSprite.SetPosition(mLaserTarget);
                    mLaserTargetSprite.Update(elapsedFrames);
                }

                // The goo, lightning and leap effects update only while shown. Their own states
                // hide them when they are done.
                if (mGooSprite.GetVisible() == true)
                {
                    mGooSprite.Update(elapsedFrames);
                }
                if (mLightningBolt.GetVisible())
                {
                    UpdateLightning(elapsedFrames);
                }

                if (mIndraLeapSprite.GetVisible() == true)
                {
                    mIndraLeapSprite.Update(elapsedFrames);
                }
            }

            base.UpdateInternal(appElapsedFrames);
        }

        /// <summary>
        /// Draws the goo, the leap sprite and the flagella in one immediate batch using the NPC
        /// effect. The base body draw comes after, covering them, and the lightning is drawn last,
        /// over the body.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            BeginNPCDraw(effect);
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);

            if (mGooSprite.GetVisible())
            {
                mGooSprite.Draw(spriteBatch);
            }
            if (mIndraLeapSprite.GetVisible())
            {
                mIndraLeapSprite.Draw(spriteBatch);
            }
            if (mFlagellaEnabled)
            {
                mFlagellaSpriteLeft.Draw(spriteBatch);
                mFlagellaSpriteRight.Draw(spriteBatch);
            }

            spriteBatch.End();
            EndNPCDraw();

            base.Draw(spriteBatch, camera, effect);

            if (mLightningBolt.GetVisible())
            {
                mLightningBolt.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
            }
        }

        /// <summary>
        /// The muzzle flashes and target marker are drawn additively only while the laser timer
        /// runs. The lasers' own foreground pass is drawn in every state that sorts before PAUSE3.
        /// </summary>
        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            if (mState < THAmashilamaState.PAUSE3)
            {
                if (mLaserFireTicks > 0)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetSpriteEffect());
                    for (int i = 0; i < mLaserMuzzleSprites.Length; ++i)
                    {
                        mLaserMuzzleSprites[i].Draw(spriteBatch);
                    }
                    mLaserTargetSprite.Draw(spriteBatch);
                    spriteBatch.End();
                }

                for (int i = 0; i < mLaserWeapons.Length; ++i)
                {
                    mLaserWeapons[i].DrawFG(spriteBatch, camera);
                }
            }
        }
    }
}
