/*
 * Implements a charge-and-release hacking pulse. While the action is held, Update grows a circle
 * around the hero and tags every living, hackable NPC inside it with a HUD reticle and an acquire
 * sound. The circle's radius also drives a particle vortex, a looped buzz and a shockwave ring
 * that DrawPreFG draws through a shader technique. Tagged NPCs live in mNPCs and expire 30 frames
 * after last being inside the circle, through UpdateNPCList, which runs in every Update. On
 * release outside a room transition, a single reused THHackTargetingState is pushed when needed
 * and restarted with the hero center, aim direction and the live list, provided any NPCs are
 * tagged.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THHackingTool))]
    internal class THHackingTool : THWeapon
    {
        private THHackTargetingState mHackTargetingState = null;
        private THSoundEffect mInsectBuzzSound = null;
        private THSoundEffect mTargetAcquireSound = null;

        /// <summary>
        /// Drone weapon data switches this to the Drone vortex spawner data.
        /// </summary>
        private string mVortexSpawnerName = "HackingRayVortex";

        private const float EXPAND_RATE = 0.5f;
        private const float EXPAND_RATE_PER_LEVEL = 0.25f;
        /// <summary>
        /// After release the circle shrinks by 2 per frame, back to mVortexRadiusBegin.
        /// </summary>
        private const float CONTRACT_RATE = 2.0f;
        private const float VORTEX_ACCELERATION = 0.05f;
        /// <summary>
        /// Frames a tagged NPC stays listed after it was last seen inside the circle.
        /// </summary>
        private const float TARGETING_EXIT_FRAMES = 30f;

        /// <summary>
        /// Length, in frames, of one scanline sweep across the shockwave.
        /// </summary>
        private const float SHOCKWAVE_PERIOD = 60f;

        private const float SCANLINE_BEATS_PER_SCREEN = 3f;
        /// <summary>
        /// The ends of the shockwave tint, mixed by half the platform contrast setting.
        /// </summary>
        private static Color mShockWaveMinColor = new Color(127, 96, 255, 80);
        private static Color mShockWaveMaxColor = new Color(229, 127, 255, 255);
        private const float SCANLINE_SCREENS_PER_PERIOD = 1f;

        private Vector2 mCenter = Vector2.Zero;

        private float mCurrentRadius = 0;

        private THSprite mShockWaveSprite = null;
        private float mShockWaveRadius = 0;
        private float mShockWaveFrames = 0;
        private float mShockWaveIntensity = 0;
        private float mShockWaveScanLine = 0;
        private float mScanlineIntensity = 0;


        /// <summary>
        /// The circle's resting radius. Shockwave updates and drawing run only while the circle is
        /// larger than this.
        /// </summary>
        private float mVortexRadiusBegin = 2.0f;
        private float mVortexRadiusEnd = 0;
        private float mVortexLerp = 0;

        /// <summary>
        /// Entries are value types, so any change must be written back into the list by index.
        /// </summary>
        private List<THHackingToolNPCEntry> mNPCs = new List<THHackingToolNPCEntry>();

        private THParticleSpawner mVortexSpawner = null;
        private THCircularVortexParticlePlugin mVortexPlugin = null;
        private bool mSoundPlaying = false;

        public static new void AddToFactory()
        {
            // Both hacking arm names build this class through Create.
            THWeaponFactory.AddDelegate("ArmMushhus", Create);
            THWeaponFactory.AddDelegate("ArmMushhusDrone", Create);
        }

        public static new THWeapon Create(
            ContentManager content, 
            THWeaponData weaponData, 
            THSpriteData spriteData, 
            Texture2D texture)
        {
            return new THHackingTool(content, weaponData, spriteData, texture);
        }

        public THHackingTool(
            ContentManager content, 
            THWeaponData weaponData, 
            THSpriteData spriteData, 
            Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            mInsectBuzzSound = DalviLin.mGame.mAudio.mInsectBuzzSound2;
            mInsectBuzzSound.SetLooped(true);
            mInsectBuzzSound.Pause();

            mTargetAcquireSound = DalviLin.mGame.mAudio.mHackingTargetAcquireSound;

            // mVortexRadiusEnd is fixed to the range at construction. Update calls GetLength each
            // frame, so range changes apply immediately there.
            mVortexRadiusEnd = GetLength();

            mCurrentRadius = mVortexRadiusBegin;

            mShockWaveSprite = new THSprite(DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsData(), 
                DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsTexture());
            mShockWaveSprite.PlayAnimation("AlphaRing192x192", true);
            // Kept transparent until Update tints it.
            mShockWaveSprite.SetTint(Color.Transparent);

            if (weaponData.mName == "ArmMushhusDrone")
            {
                mVortexSpawnerName += "Drone";
            }

            CreateSpawners(content);
        }

        public virtual void CreateSpawners(ContentManager content)
        {
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mVortexSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData(mVortexSpawnerName), DalviLin.mGame.GetSpriteEffect());
            THParticleBuffer vortexBuffer = mVortexSpawner.GetBuffer();

            THRandomValuesParticlePlugin randomValues = new THRandomValuesParticlePlugin();
            vortexBuffer.AddPostSpawnPlugin(randomValues);

            mVortexPlugin = new THCircularVortexParticlePlugin(
                240.0f,
                0.5f,
                1.0f,
                24.0f);
            // Starting radii only; Update replaces both every frame with the current circle
            // radius.
            mVortexPlugin.SetRadiusOutside(mVortexRadiusBegin);
            mVortexPlugin.SetRadiusInside(mVortexRadiusBegin - 8);
            vortexBuffer.AddPreUpdatePlugin(mVortexPlugin);
        }

        public override void Shutdown()
        {
            base.Shutdown();
        }

        public override bool RequiresUpdate()
        {
            return mEquipped;
        }

        public override void Unequip()
        {
            base.Unequip();

            mIsAnimating = false;
            mVortexLerp = 0;

            // Dropping the list without removing reticles one by one is why every reticle is
            // cleared here.
            mNPCs.Clear();
            DalviLin.GetGameplay().GetHUD().GetNPCHUDManager().ClearReticles();
        }

        internal override bool CanChangeFacing()
        {
            return true;
        }

        internal override bool CanChangeState()
        {
            return true;
        }

        public override bool CanUnequip()
        {
            return !mIsFiring;
        }

        internal override THHeroStates ExcludedHeroStates()
        {
            return THHeroStates.NONE;
        }

        /// <summary>
        /// Empty, because charge and release are read from input in Update.
        /// </summary>
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
        }

        internal override bool CanLetOtherItemsFire()
        {
            return true;
        }

        private void EndAnimsAndSwarm()
        {
            // Stops the vortex and the buzz. Tagged NPCs are kept and expire through
            // UpdateNPCList.
            mIsFiring = false;
            mVortexLerp = 0;

            mVortexSpawner.SetEmissionScale(0);

            if (mSoundPlaying)
            {
                mInsectBuzzSound.SetVolume(0);
                mInsectBuzzSound.Pause();
                mSoundPlaying = false;
            }
        }

        internal override void OnRoomExit()
        {
            mNPCs.Clear();

            DalviLin.GetGameplay().GetHUD().GetNPCHUDManager().ClearReticles();

            base.OnRoomExit();
        }

        /// <summary>
        /// Refreshing an NPC already in the list only resets its 30-frame timer. A new NPC gets a
        /// reticle from the NPC HUD manager and plays the acquire sound at its collision center, so
        /// the sound plays once per listing.
        /// </summary>
        private void AddNPC(THNPC npc)
        {
            for (int i = 0; i < mNPCs.Count; ++i)
            {
                THHackingToolNPCEntry entry = mNPCs[i];
                if (entry.mNPC == npc)
                {
                    entry.mTartingExitFrames = TARGETING_EXIT_FRAMES;
                    mNPCs[i] = entry;
                    return;
                }
            }

            THHackingToolNPCEntry newEntry;
            newEntry.mNPC = npc;
            newEntry.mTartingExitFrames = TARGETING_EXIT_FRAMES;
            newEntry.mReticleEntry = DalviLin.GetGameplay().GetHUD().GetNPCHUDManager().AddReticle(npc);
            
            mTargetAcquireSound.Play(npc.GetWorldCollisionBounds().mCenter);

            mNPCs.Add(newEntry);
        }

        /// <summary>
        /// Counts down every entry's timer and drops entries that ran out or whose NPC is dying or
        /// dead, removing their reticles. The index advances only when nothing was removed, because
        /// RemoveAt shifts the next entry into the same slot.
        /// </summary>
        private void UpdateNPCList(float elapsedFrames)
        {
            int iterIter = 0;
            while (iterIter < mNPCs.Count)
            {
                THHackingToolNPCEntry entry = mNPCs[iterIter];
                entry.mTartingExitFrames -= elapsedFrames;
                if (entry.mTartingExitFrames <= 0 || entry.mNPC.IsDyingOrDead())
                {
                    DalviLin.GetGameplay().GetHUD().GetNPCHUDManager().RemoveReticle(entry.mReticleEntry);

                    mNPCs.RemoveAt(iterIter);
                }
                else
                {
                    mNPCs[iterIter] = entry;
                    ++iterIter;
                }
            }
        }

        /// <summary>
        /// Returns the live list itself, which the targeting state also receives on restart.
        /// </summary>
        internal List<THHackingToolNPCEntry> GetNPCList()
        {
            return mNPCs;
        }

        /// <summary>
        /// Range grows linearly with the saved hacking-range level. For example, base length 64
        /// with 16 per level gives 96 at level 2.
        /// </summary>
        public override float GetLength()
        {
            return mWeaponData.mLength + DalviLin.mGame.GetCurrentSave().GetHackingRange() * mWeaponData.mLengthPerLevel;
        }
        
        public override bool Update(
            float elapsedFrames,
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

            THHero hero = (THHero)character;
            // The circle is centered on the hero's collision bounds, re-read every frame.
            mCenter = character.GetWorldCollisionBounds().GetCenter();

            // Holding sets the flag; only the release check below clears it, so it persists
            // without holding the press.
            if (hero.GetInput().ActionDown(mAction))
            {
                mIsFiring = true;
            }

            if (mIsFiring)
            {
                // True when a release is detected. During a room transition the release is
                // ignored, and this frame charges instead.
                bool wasFiring = hero.mInput.ActionUp(GetAction());

                //If we are in say a room transition we cannot fire the pulse
                if (DalviLin.GetGameplay().GetIsInAnyRoomTransition())
                {
                    wasFiring = false;
                }

                if (wasFiring)
                {
                    mIsFiring = false;
                    EndAnimsAndSwarm();

                    if (mNPCs.Count > 0)
                    {
                        Vector2 directionalInput = Vector2.Zero;
                        float directionalLength = 0;
                        hero.GetInput().GetCombinedDirectionalAmount(out directionalInput, out directionalLength);

                        // With the stick at rest, the aim falls back to the facing angle.
                        if (directionalLength == 0)
                        {
                            directionalInput = THUtil.GetVectorFromAngle(angle);
                        }

                        // One targeting state is created lazily and reused. It is pushed again
                        // only after it has finished, and it is restarted with the current list on
                        // every release.
                        if (mHackTargetingState == null)
                        {
                            mHackTargetingState = new THHackTargetingState(this, mCenter, directionalInput);
                            DalviLin.mGame.AddUIState(mHackTargetingState);
                        }
                        else if (mHackTargetingState.IsFinished())
                        {
                            DalviLin.mGame.AddUIState(mHackTargetingState);
                        }

                        mHackTargetingState.Restart(this, mCenter, directionalInput, mNPCs);
                    }

                }
                else
                {
                    // Expansion per frame is 0.5 plus 0.25 per hacking-speed level. At level 2 the
                    // circle grows 1 per frame, so reaching a range of 96 from 2 takes 94 frames.
                    float expandRate = 0.5f + DalviLin.mGame.GetCurrentSave().GetHackingSpeed() * 0.25f;

                    mVortexLerp += elapsedFrames * VORTEX_ACCELERATION;
                    mCurrentRadius += elapsedFrames * expandRate;

                    if (mCurrentRadius >= GetLength())
                    {
                        mCurrentRadius = GetLength();
                    }

                    // Every NPC inside the current radius is added or refreshed each frame; glitch
                    // cooldown is not checked here.
                    List<DalviLinObject> objectList = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();

                    for (int i = 0; i < objectList.Count; ++i)
                    {
                        THNPC n = objectList[i] as THNPC;
                        if (n != null && !n.IsDyingOrDead() && n.IsHackable())
                        {
                            Vector2 dest = n.GetWorldHurtBounds().mCenter;
                            Vector2 offset = dest - mCenter; 

                            if (offset.Length() < mCurrentRadius)
                            {
                                AddNPC(n);
                            }
                        }
                    }
                }
            }
            else
            {
                mCurrentRadius -= elapsedFrames * CONTRACT_RATE;
                if (mCurrentRadius <= mVortexRadiusBegin)
                {
                    mCurrentRadius = mVortexRadiusBegin;
                }
            }

            // Shockwave values are refreshed only while the circle is above rest, which is the
            // same test DrawPreFG uses.
            if (mCurrentRadius > mVortexRadiusBegin)
            {
                mShockWaveRadius = mCurrentRadius;

                mShockWaveFrames += elapsedFrames;
                if (mShockWaveFrames > SHOCKWAVE_PERIOD)
                {
                    mShockWaveFrames -= SHOCKWAVE_PERIOD;
                }

                float pulse = DalviLin.mGame.mAudio.GetPulseValue(0.5f, 1.0f, 0);
                // The pulse value interpolates the drawn radius between 2 below and 2 above the
                // circle radius.
                mShockWaveRadius = MathHelper.Lerp(mShockWaveRadius - 2, mShockWaveRadius + 2, pulse);

               
                // percent runs 0..1 over the 60-frame period. sin(percent·π) rises and falls;
                // doubling and capping at 1 holds it full while percent is between 1/6 and 5/6,
                // and scaling by 0.75 sets the peak. At percent 0.1 this gives about 0.46. The
                // scanline itself sweeps from 0 to range plus 4.
                float percent = (float)mShockWaveFrames / SHOCKWAVE_PERIOD;
                
                mScanlineIntensity = percent * MathHelper.Pi;
                mScanlineIntensity = (float)Math.Sin(mScanlineIntensity);
                mScanlineIntensity = Math.Min(mScanlineIntensity * 2, 1);
                mScanlineIntensity *= 0.75f;
                mShockWaveScanLine = percent * (GetLength() + 4);

                mShockWaveSprite.SetPosition(mCenter);
                Color animColor = Color.Lerp(mShockWaveMinColor, mShockWaveMaxColor, DalviLin.mGame.GetSettingsData().mPlatformContrast * 0.5f);
                mShockWaveSprite.SetTint(animColor);
                mShockWaveSprite.Update(elapsedFrames);

                float frameWidth = mShockWaveSprite.GetCurrentFrame().mWidth;
                // Scales the sprite so its frame spans the drawn diameter: radius 96 on a 192-wide
                // frame gives a scale of 1.
                float scale = mShockWaveRadius * 2 / frameWidth;

                mShockWaveSprite.SetScale(new Vector2(scale, scale));

                // Brightness follows how far the circle has grown toward full range, scaled by the
                // pulse between half and full.
                mShockWaveIntensity = mCurrentRadius / GetLength();
                mShockWaveIntensity *= MathHelper.Lerp(0.5f, 1.0f, pulse);
            }

            mVortexLerp = Microsoft.Xna.Framework.MathHelper.Clamp(mVortexLerp, 0.0f, 1.0f);

            // The buzz starts once at zero volume, then follows vortex strength linearly.
            if (mVortexLerp > 0)
            {
                if (!mSoundPlaying)
                {
                    mInsectBuzzSound.SetVolume(0.0f);
                    mInsectBuzzSound.Play();
                    mInsectBuzzSound.Resume();
                    mSoundPlaying = true;
                }

                float volume = Microsoft.Xna.Framework.MathHelper.Lerp(0, 1, mVortexLerp);
                mInsectBuzzSound.SetVolume(volume);
            }

            velocity *= 0.5f;
            mVortexPlugin.SetSpawnPosition(mCenter);
            mVortexSpawner.SetPosition(mCenter);
            mVortexSpawner.SetVelocity(velocity);
            mVortexSpawner.SetRotation(0);
            mVortexSpawner.SetEmissionScale(mVortexLerp);

            // The vortex ring tracks the circle, with its inner edge 8 smaller and never below 0.
            mVortexPlugin.SetRadiusOutside(mCurrentRadius);
            mVortexPlugin.SetRadiusInside(Math.Max(mCurrentRadius - 8, 0));

            // Runs even when not charging, so tags expire after release.
            UpdateNPCList(elapsedFrames);

            return mIsFiring;
        }

        public override void DrawPreFG(SpriteBatch spriteBatch, THCamera camera)
        {
            // Swaps the game's sprite effect to HackingRadiusTechnique and uploads the ring and
            // scanline values from Update plus the audio beat count. It then draws the shockwave
            // sprite with non-premultiplied blending and restores the previous technique, so later
            // draws with that effect are unaffected.
            base.DrawPreFG(spriteBatch, camera);

            if (mCurrentRadius > mVortexRadiusBegin)
            {
                Effect theEffect = DalviLin.mGame.GetSpriteEffect();
                EffectTechnique oldTechnique = theEffect.CurrentTechnique;
                theEffect.CurrentTechnique = theEffect.Techniques["HackingRadiusTechnique"];

                THGraphics.SetEffectParameter(theEffect, "HackingRadius", mShockWaveRadius);
                THGraphics.SetEffectParameter(theEffect, "HackingThickness", 4.0f);
                THGraphics.SetEffectParameter(theEffect, "HackingCenter", mCenter);
                THGraphics.SetEffectParameter(theEffect, "HackingIntensity", mShockWaveIntensity);
                
                THGraphics.SetEffectParameter(theEffect, "ScanlineY", mShockWaveScanLine);
                THGraphics.SetEffectParameter(theEffect, "ScanlineIntensity", mScanlineIntensity);

                THGraphics.SetEffectParameter(theEffect, "Beats", DalviLin.mGame.mAudio.GetNonSyncedBeatCount());

                spriteBatch.Begin(SpriteSortMode.Deferred,
                            BlendState.NonPremultiplied,
                            SamplerState.PointClamp,
                            DepthStencilState.None,
                            RasterizerState.CullNone,
                            theEffect);

                mShockWaveSprite.Draw(spriteBatch);
                spriteBatch.End();
                theEffect.CurrentTechnique = oldTechnique;
            }
        }
    }
}
