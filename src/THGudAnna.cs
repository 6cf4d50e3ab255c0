/*
 * Runs a bomb weapon that spends nano points, hides and freezes the hero while a particle swarm
 * gathers, then detonates in an expanding blast before the swarm flows back into the hero. Fire
 * starts the sequence and Update steps a four-state machine each frame: a 20-frame setup that
 * slows time and darkens the screen, then a 72-frame explosion phase, then a 72-frame coalesce
 * phase, then Finish restores everything. During the blast the code repeatedly calls
 * ComputeBombCharacterCollisionAndDamage with a growing circle and calls DamageTile on a growing
 * disc of tiles. Three dictionaries remember what was already hit, so each tile, wounded NPC or
 * shaken-loose object is affected at most once per detonation.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THGudAnna))]
    class THGudAnna : THWeapon
    {
		/// <summary>
		/// Phases in the order Update visits them: Fire moves INACTIVE to SWARM_EMERGES, Explode
		/// moves to EXPLODE, Coalesce moves to COALESCE, and Finish returns to INACTIVE.
		/// </summary>
		private enum THGudAnnaState
		{
			INACTIVE,
			SWARM_EMERGES,
			EXPLODE,
			COALESCE
		}

        /// <summary>
        /// Checked by CanFire and deducted once per detonation in Fire.
        /// </summary>
        internal const int NANO_POINT_COST = 100;

        const float SETUP_FRAMES = 20;
        const float DAMAGE_FRAMES = 18;
        const float SHOCKWAVE_FRAMES = 72;
        const float COALESCE_FRAMES = 72;
        const int DAMAGE_TILE_RADIUS = 5;
        const int DAMAGE_TILE_DIAMETER = 11;
        /// <summary>
        /// Damage ring radius in pixels: 5 tiles of 16 pixels, so 80.
        /// </summary>
        const float DAMAGE_PIXEL_RADIUS = 5 * 16;
        const int SHOCKWAVE_TILE_RADIUS = 10;
        const int SHOCKWAVE_TILE_DIAMETER = 21;
        /// <summary>
        /// 10 tiles of 16 pixels, so 160 pixels.
        /// </summary>
        const float SHOCKWAVE_PIXEL_RADIUS = SHOCKWAVE_TILE_RADIUS * 16;
        /// <summary>
        /// 18 / 5 = 3.6 frames between each one-tile growth of the tile damage disc.
        /// </summary>
        const float FRAMES_PER_DAMAGE_EXPANSION = DAMAGE_FRAMES / DAMAGE_TILE_RADIUS;
        const float BOMB_TIMESTRETCH = 0.25f;
        const float SETUP_TIMESTRETCH = 0.15f;
        /// <summary>
        /// Exponent applied to the remaining shockwave fraction, so the slowdown eases off quickly
        /// after the blast instead of linearly.
        /// </summary>
        const float TIMESTRETCH_POW = 8;
        const float AFTERSHOCK_PERIOD = 18;
        const int NUM_AFTERSHOCKS = 3;
        const float SWARM_EXPANSION_FRAMES = 18;
        const float SWARM_COALESCE_FRAMES = 60;
        /// <summary>
        /// Starting swarm radius when the hero is a THIndra; any other hero uses
        /// DRONE_SWARM_RADIUS.
        /// </summary>
        const float HUMAN_SWARM_RADIUS = 2 * 16;
        const float DRONE_SWARM_RADIUS = 24;

        THGudAnnaState mState;
        float mSetupTicks;
        float mShockwaveFrameCount;
        float mDamageFrameCount;
        float mAfterShockTicks;
        float mSwarmExpansionTicks;
        float mCoalesceTicks;
        THHero mHero;
        THNanoSwarm mSwarm;
        /// <summary>
        /// Radius picked in BeginSwarmRise; the EXPLODE phase interpolates from it out to
        /// DAMAGE_PIXEL_RADIUS.
        /// </summary>
        float mSwarmStartRadius;
        float mVibrationFrames;
        /// <summary>
        /// Tile coordinates of the explosion center, set in Explode and used as the origin of the
        /// tile damage disc and of the aftershock effects.
        /// </summary>
        int mTileX;
        int mTileY;
        int mNumAfterShocks;
        /// <summary>
        /// Square of tiles scanned on each expansion step; it always encloses the circle of radius
        /// mDamageExpansionRadius around (mTileX, mTileY).
        /// </summary>
        Rectangle mDamageExpansionBounds;
        float mDamageExpansionTicks;
        float mDamageExpansionRadius;
        Vector2 mExplosionCenter;
        THSphericalSwarmPlugin mSwarmPlugin;
        /// <summary>
        /// Full-screen overlay; it starts transparent and DrawFG tints it darker as setup
        /// progresses.
        /// </summary>
        THSprite mBlackSprite;
        readonly THSoundEffect mDetonationSound;

        public THGudAnna(Microsoft.Xna.Framework.Content.ContentManager content,
                         THWeaponData weaponData,
                         THSpriteData spriteData,
                         Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            // Loaded once per weapon instance and returned by GetDetonationSound.
            mDetonationSound = DalviLin.mGame.mAudio.CreateSoundEffect("GudAnnaBombExplode", 2);
            mBlackSprite = new THSprite(DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsData(),
                                        DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsTexture());
            mBlackSprite.PlayAnimation("Black32x32", true);
            // Scaled 100 times so one small animation frame covers the whole view.
            mBlackSprite.SetScale(new Vector2(100, 100));
            mBlackSprite.SetTint(Color.Transparent);
        }

		internal override void OnRoomExit()
		{
			base.OnRoomExit();
			// Time stretch is global, so leaving the room mid-blast would otherwise keep the game
			// slowed.
			DalviLin.mGame.SetTimeStretch(1);
		}

        /// <summary>
        /// Keys are tile indices (y * width + x); only presence is checked, the value repeats the
        /// key. Presized for 441 entries, a 21 by 21 tile square.
        /// </summary>
        readonly Dictionary<int, int> mDamagedTiles = new Dictionary<int, int>(21 * 21);
        /// <summary>
        /// NPCs already wounded by the damage ring, with their position at the time; they are
        /// skipped on later frames of the same blast.
        /// </summary>
        readonly Dictionary<THNPC, Vector2> mDamagedNPCs = new Dictionary<THNPC, Vector2>(16);
        /// <summary>
        /// Shakeable objects already hit by the shockwave; Update jitters each one every frame, and
        /// Finish zeroes their offsets.
        /// </summary>
        readonly Dictionary<ITHShakeable, Vector2> mDamagedStalactites = new Dictionary<ITHShakeable, Vector2>(16);

        /// <summary>
        /// Registers Create with the weapon factory under the "ArmGudAnna" key.
        /// </summary>
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("ArmGudAnna", Create);
        }

        public static THWeapon Create(Microsoft.Xna.Framework.Content.ContentManager content,
                                      THWeaponData weaponData,
                                      THSpriteData spriteData,
                                      Texture2D texture)
        {
            return new THGudAnna(content, weaponData, spriteData, texture);
        }

        /// <summary>
        /// Requires enough nano points, no detonation already running, and whatever the base weapon
        /// checks.
        /// </summary>
        public override bool CanFire()
        {
            return (DalviLin.mGame.GetCurrentSave().GetNanoPoints() >= NANO_POINT_COST &&
                    mState == THGudAnnaState.INACTIVE &&
                    base.CanFire());
        }

        public THSoundEffect GetDetonationSound()
        { return mDetonationSound; }

        /// <summary>
        /// Expects the firing character to be a THHero, since mHero is dereferenced right away.
        /// Pays the cost, centers the blast on the hero's hurt bounds, pauses the hero and the room
        /// logic, makes the hero invulnerable, and starts the swarm; Finish undoes each of these.
        /// </summary>
        public override void Fire(THCharacter character,
            THBaseSprite weaponSprite,
            Vector2 position,
            string muzzleName,
            THAllegiance allegiance,
            float angle)
        {
            base.Fire(character, weaponSprite, position, muzzleName, allegiance, angle);

            mHero = character as THHero;

            DalviLin.mGame.GetCurrentSave().SubtractNanoPoints(NANO_POINT_COST);

            mBlackSprite.RestartAnimation();

            mSetupTicks = 0;
            mShockwaveFrameCount = 0;
            mAfterShockTicks = 0;
            mNumAfterShocks = 0;
            mSwarmExpansionTicks = 0;
            var bounds = mHero.GetWorldHurtBounds().CreateBoundingRect();
            mExplosionCenter = bounds.Center;

            if (mHero.GetBubbleSpawner() != null)
            {
                // Zero emission scale stops the hero's bubbles while it is hidden.
                mHero.GetBubbleSpawner().SetEmissionScale(0);
            }
            mHero.SetPaused(true); // Stops particle effects
            mHero.SetInvulnerable(true);
            DalviLin.GetGameplay().GetCurrentRoom().SetLogicPaused(true);

            BeginSwarmRise();

            mState = THGudAnnaState.SWARM_EMERGES;
        }

        /// <summary>
        /// Starts the buzz at zero volume, so the setup phase can fade it in, and attaches a
        /// spherical swarm plugin around the explosion center. The plugin starts fully pulled
        /// toward its spawn point at the hero (lerp-to-source 1), and the setup phase releases it.
        /// </summary>
        void BeginSwarmRise()
        {
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(0);
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetPitch(1);
            DalviLin.mGame.mAudio.mInsectBuzzSound.Play(mExplosionCenter);
            DalviLin.mGame.mAudio.mInsectBuzzSound.Resume();
            DalviLin.mGame.mAudio.mNanogateSwirlSound.Play();

            mSwarm = mHero.GetSpawnSwarm();
            mSwarm.Spawn();
            mSwarmPlugin = new THSphericalSwarmPlugin(mSwarm, 90f, 0.75f);
            mSwarmPlugin.SetSpawnPosition(mHero.GetPosition());
            mSwarmPlugin.SetPosition(mExplosionCenter);
            if (mHero is THIndra)
            {
                mSwarmStartRadius = HUMAN_SWARM_RADIUS;
            }
            else
            {
                mSwarmStartRadius = DRONE_SWARM_RADIUS;
            }
            mSwarmPlugin.SetMaxRadius(mSwarmStartRadius);
            // The swarm keeps to a shell whose inner radius is 80% of the outer one; the EXPLODE
            // phase keeps this same ratio.
            mSwarmPlugin.SetMinRadius(mSwarmStartRadius * 0.8f);
            mSwarmPlugin.SetLerpToSourceAmount(1, 0.5f);
            // This plugin is removed again in Finish; Fire attaches a new one each time.
            mSwarm.GetBuffer().AddPreUpdatePlugin(mSwarmPlugin);
            var effect = DalviLin.GetGameplay().GetIndraEffect();
            // Both color amounts are set to zero, so the swarm keeps its own color throughout.
            THGraphics.SetEffectParameter(effect, "SwarmStartColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmStartColorAmount", 0.0f);
            THGraphics.SetEffectParameter(effect, "SwarmEndColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmEndColorAmount", 0.0f);

            mHero.SetVisible(false);
        }

        public override bool RequiresUpdate()
        { return mState != THGudAnnaState.INACTIVE; }

        /// <summary>
        /// Coordinates outside the tile map are ignored, and each tile is passed to the room's
        /// DamageTile at most once until Finish clears the set.
        /// </summary>
        internal void DamageTile(THTileMapGroup tileMap, int x, int y)
        {
            if (tileMap.Contains(x, y))
            {
                var idx = y * tileMap.mWidthTiles + x;

                // Tile map tiles are damaged once per bomb
                if (!mDamagedTiles.ContainsKey(idx))
                {
                    DalviLin.GetGameplay().GetCurrentRoom().DamageTile(idx, this);
                    mDamagedTiles[idx] = idx;
                }
            }
        }

        /// <summary>
        /// Sets the explosion's start and end scale so its current frame spans minRadius to
        /// maxRadius as a radius. For example, a 32-pixel-wide frame with radii 16 and 160 gives a
        /// start scale of 1 and an end scale of 10. A null explosion is ignored.
        /// </summary>
        internal static void ScaleExplosion(THSpriteExplosion explosion, float minRadius, float maxRadius, float timeStretch = 1f)
        {
            if (explosion != null)
            {
                float width = explosion.GetSprite().GetCurrentFrame().mWidth;
                float startScale = minRadius * 2 / width;
                float endScale = maxRadius * 2 / width;
                explosion.mExplosionData.mStartScale = new Vector2(startScale, startScale);
                explosion.mExplosionData.mEndScale = new Vector2(endScale, endScale);
                explosion.SetTimeStretch(timeStretch);
            }
        }

        /// <summary>
        /// Runs in two modes. With shakeDamage true it hits only shakeables that can currently
        /// shake loose and have not been hit yet, deals damage with no weapon or wielder, and
        /// records each hit. With shakeDamage false it hits NPCs not yet wounded that are either
        /// not shakeable or are shakeables that cannot shake loose and are unrecorded. Returns the
        /// OR of all per-target results.
        /// </summary>
        public THDamageResult ComputeBombCharacterCollisionAndDamage(THCharacter wielder, THAllegiance wielderAllegiance, THCollidable bounds, bool shakeDamage)
        {
            THDamageResult result = THDamageResult.NONE;

            // A disabled collider affects nothing and returns NONE.
            if ((bounds.mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0)
            {
                return result;
            }

            // Get collisions
            mCollisionResultsScratch.Clear();
            var npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
            if (shakeDamage)
            {
                for (int i = 0; i < npcs.Count; i++)
                {
                    var npc = npcs[i] as THNPC;
                    var shakeable = npcs[i] as ITHShakeable;
                    // The wielder and dying or dead NPCs are excluded in both modes.
                    if (shakeable != null
                        && npcs[i] != wielder
                        && !npc.IsDyingOrDead()
                        && shakeable.CanShakeLoose()
                        && !mDamagedStalactites.ContainsKey(shakeable))
                    {
                        npc.ComputeAOECharacterCollision(wielderAllegiance, bounds, mCollisionResultsScratch);
                    }
                }
            }
            else
            {
                for (int i = 0; i < npcs.Count; i++)
                {
                    var npc = npcs[i] as THNPC;
                    if (npc != null
                        && npcs[i] != wielder
                        && !npc.IsDyingOrDead()
                        && !mDamagedNPCs.ContainsKey(npc))
                    {
                        var shakeable = npcs[i] as ITHShakeable;
                        if (shakeable == null
                            || (!shakeable.CanShakeLoose()
                                && !mDamagedStalactites.ContainsKey(shakeable)))
                        {
                            npc.ComputeAOECharacterCollision(wielderAllegiance, bounds, mCollisionResultsScratch);
                        }
                    }
                }
            }

            // Damage characters
            for (int i = 0; i < mCollisionResultsScratch.Count; i++)
            {
                THCollisionResults col = mCollisionResultsScratch[i];

                THDamageResult r = THDamageResult.NONE;
                if (shakeDamage)
                {
                    // Shockwave hits skip CanDamageCharacter, so allegiance and target flags do
                    // not block them.
                    r = col.mCharacter.TakeDamage(null, null, ref col, THCollisionDirs.None);
                }
                else if (CanDamageCharacter(col.mTargetFlags, col.mCharacter))
                {
                    r = col.mCharacter.TakeDamage(this, mHero, ref col, THCollisionDirs.None);
                }
                else
                {
                    // Targets this weapon cannot damage are repelled; the invulnerable sound plays
                    // at most once per damage period, gated by mRepelFrames.
                    r |= THDamageResult.REPELLED;
                    if (mRepelFrames <= 0)
                    {
                        mRepelFrames = mWeaponData.mDamagePeriod;
                        if (col.mCharacter.GetInvulnerableSound() != null)
                        {
                            col.mCharacter.GetInvulnerableSound().Play(col.mCharacter.GetPosition());
                        }
                    }
                }
                // Shaken objects are recorded whatever the damage result. NPCs are recorded only
                // when wounded, so an unwounded NPC is tested again on the next frame while the
                // ring still grows.
                if (shakeDamage)
                {
                    if (!mDamagedStalactites.ContainsKey((ITHShakeable)col.mCharacter))
                    {
                        mDamagedStalactites.Add((ITHShakeable)col.mCharacter, col.mCharacter.GetPosition());
                    }
                }
                else if (r.HasFlag(THDamageResult.WOUNDED) && !mDamagedNPCs.ContainsKey((THNPC)col.mCharacter))
                {
                    mDamagedNPCs.Add((THNPC)col.mCharacter, col.mCharacter.GetPosition());
                }
                result |= r;
            }
            mCollisionResultsScratch.Clear();

            return result;
        }

        /// <summary>
        /// Damages the center tile and widens the tile disc once, to a 3 by 3 square with radius
        /// 1.5. It then spawns the visual and damaging explosions, slows time to BOMB_TIMESTRETCH
        /// and arms the counters that the EXPLODE phase counts down.
        /// </summary>
        void Explode()
        {
            // Damage tile map
            mTileX = (int)mExplosionCenter.X / THConstants.TILE_WIDTH;
            mTileY = (int)mExplosionCenter.Y / THConstants.TILE_HEIGHT_PIXELS;
            THTileMapGroup tileMap = DalviLin.GetGameplay().GetCurrentRoom().GetTileMapGroup();
            DamageTile(tileMap, mTileX, mTileY);

            // A 1 by 1 rectangle with radius 0.5 covers just the center tile; each later
            // Inflate(1, 1) adds one tile on every side, and the radius grows by one to match.
            mDamageExpansionBounds = new Rectangle(mTileX, mTileY, 1, 1);
            mDamageExpansionRadius = 0.5f;

            mDamageExpansionBounds.Inflate(1, 1);
            mDamageExpansionRadius++;

            // Screen darken effect
            DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GudAnnaScreenDarken",
                                                                    mExplosionCenter,
                                                                    null,
                                                                    null,
                                                                    THAllegiance.NONE).SetTimeStretch(SHOCKWAVE_FRAMES);

            // The distortion and fast shockwave are spawned with a null weapon and only at
            // graphics detail above zero; the damagewave and slow shockwave pass this weapon and
            // are always spawned.
            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
            {
                var distortion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GudAnnaCenterDistortion",
                                                                                         mExplosionCenter,
                                                                                         null,
                                                                                         null,
                                                                                         THAllegiance.NONE);
                ScaleExplosion(distortion, THConstants.TILE_WIDTH, SHOCKWAVE_PIXEL_RADIUS, AFTERSHOCK_PERIOD);

                // Fast shockwave effect
                var sw = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GudAnnaShockwaveFast",
                                                                                 mExplosionCenter,
                                                                                 null,
                                                                                 mHero,
                                                                                 mHero.GetAllegiance());
                ScaleExplosion(sw, THConstants.TILE_WIDTH, SHOCKWAVE_PIXEL_RADIUS, 3 * AFTERSHOCK_PERIOD);
            }


            // Main damaging effect
            THSpriteExplosion exp = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GudAnnaDamagewave",
                                                                                            mExplosionCenter,
                                                                                            this,
                                                                                            mHero,
                                                                                            mHero.GetAllegiance());
            ScaleExplosion(exp, THConstants.TILE_WIDTH, DAMAGE_PIXEL_RADIUS, AFTERSHOCK_PERIOD);

            // Slow shockwave effect
            var sw2 = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GudAnnaShockwaveSlow",
                                                                             mExplosionCenter,
                                                                             this,
                                                                             mHero,
                                                                             mHero.GetAllegiance());
            ScaleExplosion(sw2, THConstants.TILE_WIDTH, SHOCKWAVE_PIXEL_RADIUS, SHOCKWAVE_FRAMES);

            // Play sound effects
            GetDetonationSound().Play();
            // The EXPLODE phase eases this back to 1 over SHOCKWAVE_FRAMES.
            DalviLin.mGame.SetTimeStretch(BOMB_TIMESTRETCH);

            // Set counters
            mShockwaveFrameCount = SHOCKWAVE_FRAMES;
            mDamageFrameCount = DAMAGE_FRAMES;
            mDamageExpansionTicks = FRAMES_PER_DAMAGE_EXPANSION;

            // Screenshake: long shockwave
            DalviLin.GetGameplay().GetCamera().StartShake(3, 4, SHOCKWAVE_FRAMES);

            if (DalviLin.mGame.mAudio.mUndergroundExplosionSound != null)
            {
                DalviLin.mGame.mAudio.mUndergroundExplosionSound.Play();
            }

            mState = THGudAnnaState.EXPLODE;
        }

        /// <summary>
        /// Resets the coalesce timer; it runs from the EXPLODE phase once the shockwave timer ends.
        /// </summary>
        void Coalesce()
        {
            mCoalesceTicks = 0;
            mState = THGudAnnaState.COALESCE;
        }

        /// <summary>
        /// Undoes every pause, hidden state and invulnerability set by Fire. Shake offsets are
        /// reset before the dictionaries are cleared, because after the clear those objects can no
        /// longer be found.
        /// </summary>
        void Finish()
        {
            mSwarm.Clear();
            mSwarm.GetBuffer().RemovePreUpdatePlugin(mSwarmPlugin);
            DalviLin.mGame.mAudio.mInsectBuzzSound.FadeOut();
            mHero.SetVisible(true);
            mHero.SetPaused(false);
            mHero.SetInvulnerable(false);
            DalviLin.GetGameplay().GetCurrentRoom().SetLogicPaused(false);
            foreach (var kvp in mDamagedStalactites)
            {
                kvp.Key.SetShakeOffset(Vector2.Zero);
            }
            mDamagedTiles.Clear();
            mDamagedNPCs.Clear();
            mDamagedStalactites.Clear();

            mState = THGudAnnaState.INACTIVE;
        }

        /// <summary>
        /// Advances the current phase by elapsedFrames and returns true while a detonation is still
        /// in progress.
        /// </summary>
        public override bool Update(float elapsedFrames,
                                    bool canFire,
                                    THCharacter character,
                                    Vector2 position,
                                    Vector2 smoothedPosition,
                                    Vector2 velocity,
                                    float angle,
                                    float smoothedAngle,
                                    SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            switch (mState)
            {
                case THGudAnnaState.SWARM_EMERGES:
                    mBlackSprite.Update(elapsedFrames);
                    mBlackSprite.SetPosition(position);
                    // Example: after 10 of the 20 setup frames, lerp is 0.5, so time stretch is
                    // Lerp(1, 0.15, 0.5) = 0.575, buzz volume is 0.25 and the swarm is half
                    // released toward its ring.
                    mSetupTicks += elapsedFrames;
                    if (mSetupTicks >= SETUP_FRAMES)
                    {
                        mSetupTicks = SETUP_FRAMES; // Clamp so lerp yields zero

                        // On the update that calls Explode, the lines below still run with lerp 1,
                        // so that frame ends with time stretch at SETUP_TIMESTRETCH,
                        // lerp-to-source at 0 and buzz volume at 0.5.
                        Explode();
                    }
                    var lerp = mSetupTicks / SETUP_FRAMES;
                    var timestretch = MathHelper.Lerp(1, SETUP_TIMESTRETCH, lerp);
                    DalviLin.mGame.SetTimeStretch(timestretch);
                    mSwarmPlugin.SetLerpToSourceAmount(1 - lerp, 0.5f);
                    DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(lerp * 0.5f);
                    break;

                // Three overlapping timers run here: the swarm ring grows over 18 frames,
                // character and tile damage run for 18 frames, and the shockwave runs for 72
                // frames before coalescing.
                case THGudAnnaState.EXPLODE:
                    // Swarm progresses to outer ring during initial part of blast
                    mSwarmExpansionTicks += elapsedFrames;
                    if (mSwarmExpansionTicks >= SWARM_EXPANSION_FRAMES)
                    {
                        mSwarmExpansionTicks = SWARM_EXPANSION_FRAMES;
                    }
                    var swarmExpansionLerp = mSwarmExpansionTicks / SWARM_EXPANSION_FRAMES;
                    var swarmRadius = MathHelper.Lerp(mSwarmStartRadius, DAMAGE_PIXEL_RADIUS, swarmExpansionLerp);
                    mSwarmPlugin.SetMaxRadius(swarmRadius);
                    mSwarmPlugin.SetMinRadius(swarmRadius * 0.8f);

                    // Damage character during initial part of blast
                    mDamageFrameCount -= elapsedFrames;
                    // Once the damage window has elapsed, this stays at 0 and the damage block is
                    // skipped for the rest of the phase.
                    if (mDamageFrameCount <= 0)
                    {
                        mDamageFrameCount = 0;
                    }
                    else
                    {
                        float l = mDamageFrameCount / DAMAGE_FRAMES;
                        // The damage circle grows linearly from one tile width to 80 pixels as the
                        // window runs out.
                        var size = MathHelper.Lerp(THConstants.TILE_WIDTH, DAMAGE_PIXEL_RADIUS, 1 - l);
                        var col = new THCollidable(mExplosionCenter, size);
                        ComputeBombCharacterCollisionAndDamage(mHero, mHero.GetAllegiance(), col, false);

                        // Damage tile map during initial part of blast
                        mDamageExpansionTicks -= elapsedFrames;
                        // Extra time below zero carries into the next step. Example at one frame
                        // per update: the disc grows at frames 4, 8, 11 and 15, so it ends at
                        // radius 5.5 tiles when the 18-frame window closes.
                        if (mDamageExpansionTicks <= 0)
                        {
                            THTileMapGroup tileMap = DalviLin.GetGameplay().GetCurrentRoom().GetTileMapGroup();
                            mDamageExpansionTicks += FRAMES_PER_DAMAGE_EXPANSION;

                            mDamageExpansionBounds.Inflate(1, 1);
                            mDamageExpansionRadius++;
                            for (int i = mDamageExpansionBounds.X; i < mDamageExpansionBounds.Right; i++)
                            {
                                for (int j = mDamageExpansionBounds.Y; j < mDamageExpansionBounds.Bottom; j++)
                                {
                                    // The distance check trims the square to a disc, and tiles
                                    // already damaged are skipped inside DamageTile, so each step
                                    // only damages the new rim.
                                    var vec = new Vector2(i - mTileX, j - mTileY);

                                    float mag = vec.Length();
                                    if (mag <= mDamageExpansionRadius)
                                    {
                                        DamageTile(tileMap, i, j);
                                    }
                                }
                            }
                        }
                    }

                    // Shockwave damage
                    mShockwaveFrameCount -= elapsedFrames;
                    // On this last frame the swarm and damage steps above have already run;
                    // afterwards only the coalesce phase is active.
                    if (mShockwaveFrameCount <= 0)
                    {
                        DalviLin.mGame.SetTimeStretch(1);
                        mShockwaveFrameCount = 0;
                        Coalesce();
                    }
                    else
                    {
                        float lerp2 = mShockwaveFrameCount / SHOCKWAVE_FRAMES;
                        // The remaining fraction is raised to the 8th power. With half the
                        // shockwave left, 0.5^8 is about 0.004, so time stretch is already about
                        // 0.997; the strong slowdown lasts only the first few frames.
                        float temp2 = (float)Math.Pow(lerp2, TIMESTRETCH_POW);
                        temp2 = MathHelper.Lerp(1, BOMB_TIMESTRETCH, temp2);
                        DalviLin.mGame.SetTimeStretch(temp2);

                        // Up to three cosmetic aftershocks, one each 18 frames, placed on the
                        // center tile's pixel corner. The counter still advances at graphics
                        // detail 0, when nothing is drawn.
                        if (mNumAfterShocks < NUM_AFTERSHOCKS)
                        {
                            mAfterShockTicks += elapsedFrames;
                            if (mAfterShockTicks >= AFTERSHOCK_PERIOD)
                            {
                                mAfterShockTicks = 0;
                                if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
                                {
                                    var explosionPosition = new Vector2(mTileX * 16, mTileY * 16);
                                    // Fast shockwave effect
                                    var sw = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GudAnnaShockwaveFast",
                                                                                                     explosionPosition,
                                                                                                     null,
                                                                                                     mHero,
                                                                                                     mHero.GetAllegiance());
                                    ScaleExplosion(sw, THConstants.TILE_WIDTH, SHOCKWAVE_PIXEL_RADIUS, 3 * AFTERSHOCK_PERIOD);
                                }
                                mNumAfterShocks++;
                            }
                        }

                        // The shockwave circle grows from one tile width to 160 pixels over the 72
                        // frames; it only shakes loose eligible shakeables and does not wound
                        // other NPCs.
                        float size = MathHelper.Lerp(THConstants.TILE_WIDTH, SHOCKWAVE_PIXEL_RADIUS, 1 - lerp2);
                        var col2 = new THCollidable(mExplosionCenter, size);
                        ComputeBombCharacterCollisionAndDamage(mHero, mHero.GetAllegiance(), col2, true); // Shockwave damage
                    }

                    break;

                // Pulls the swarm back toward its source while the buzz rises from volume 0.5 to 1
                // and pitch 1 to 1.05; at 72 frames Finish ends the detonation.
                case THGudAnnaState.COALESCE:
                    mCoalesceTicks += elapsedFrames;
                    if (mCoalesceTicks >= COALESCE_FRAMES)
                    {
                        mCoalesceTicks = COALESCE_FRAMES;
                        Finish();
                    }
                    else
                    {
                        float coalesceLerp = mCoalesceTicks / COALESCE_FRAMES;
                        mSwarmPlugin.SetLerpToSourceAmount(coalesceLerp, 0.5f);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(0.5f + coalesceLerp * 0.5f);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.SetPitch(1 + coalesceLerp * 0.05f);
                    }
                    break;

                case THGudAnnaState.INACTIVE:
                    break;
            }

            // The state is read after the switch, so the update that calls Finish already returns
            // false and skips the jitter.
            var updated = mState != THGudAnnaState.INACTIVE;
            if (updated)
            {
                // Vibrate
                mVibrationFrames += elapsedFrames;
                // Each shaken object gets a fresh random offset of up to 3 pixels on each axis,
                // roughly once per frame, until Finish zeroes it.
                if (mVibrationFrames >= 1)
                {
                    mVibrationFrames = 0;
                    foreach (var kvp in mDamagedStalactites)
                    {
                        kvp.Key.SetShakeOffset(new Vector2(DalviLin.mGame.GetDateTimeRandom().NextFloat() * 3,
                                                           DalviLin.mGame.GetDateTimeRandom().NextFloat() * 3));
                    }
                }
            }

            return updated;
        }

        /// <summary>
        /// During setup only, draws the black overlay with alpha rising from 0 to half opacity in
        /// its own sprite batch.
        /// </summary>
        public override void DrawFG(SpriteBatch spriteBatch, THCamera camera)
        {
            base.DrawFG(spriteBatch, camera);

            if (mState == THGudAnnaState.SWARM_EMERGES)
            {
                var lerp = mSetupTicks / SETUP_FRAMES;
                lerp *= 0.5f;
                var color = Color.Lerp(Color.Transparent,
                                       Color.Black,
                                       lerp);

                spriteBatch.Begin(SpriteSortMode.Deferred,
                                  BlendState.NonPremultiplied,
                                  SamplerState.PointClamp,
                                  DepthStencilState.None,
                                  RasterizerState.CullNone,
                                  DalviLin.mGame.GetSpriteEffect());
                mBlackSprite.SetTint(color);
                mBlackSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        }
    }
}
