/*
 * Drives a fixed turret enemy that sweeps a pupil back and forth. When a living target is in range
 * and a line-of-sight test along the current sweep direction succeeds, it plays an attack
 * animation that drives two gas particle spawners. The constructor allocates the spawners with
 * emission off. They emit only on animation frames flagged FIRE, and they go back to the particle
 * manager on death, glitch or room deactivation. While the spawner list exists, every update lets
 * its particles deal weapon damage. The pupil is a second sprite, placed after the base update and
 * drawn in its own batch after the body.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using log4net;

namespace WelveRex
{
    [THFactory(typeof(THEyeStalk))]
    class THEyeStalk : THNPC
    {
        #region Type Definitions

        /// <summary>
        /// The state starts at IDLE as the enum default. FIRE lasts until the Attack animation
        /// finishes.
        /// </summary>
        enum EyeStalkState
        {
            IDLE, // Idle behavior
            FIRE // Fire the acid flame thrower 
        }

        #endregion

        #region Private Members

        // State
        private EyeStalkState mState;

        // smoke
        private List<THParticleSpawner> mSpawners;

        // weapons
        private THWeapon mWeapon;
        /// <summary>
        /// Firing is considered when the distance from the EyePos attachment to the centre of the
        /// target's hurt box is this value or less.
        /// </summary>
        private const float FIRING_RANGE = 192;
        /// <summary>
        /// Frames to wait, after an attack ends or at spawn, before target checks begin.
        /// </summary>
        private const float FIRING_RATE = 24;
        /// <summary>
        /// Starts full, so the first target check comes only after FIRING_RATE frames.
        /// </summary>
        private float mROFCounter = FIRING_RATE;
        private float mFiringRange = FIRING_RANGE;

        // gas spawn points
        private const int NUM_SPAWNERS = 2;

        // Lens
        private THSprite mLensSprite;
        /// <summary>
        /// Distance of the pupil from the eye pivot, measured along mEyeDir.
        /// </summary>
        private const float PUPIL_OFFSET = 6;
        private const float LENS_ARC = 180;
        private const float LENS_PERIOD = 180.0f;
        /// <summary>
        /// 180 / 180 = 1 degree per frame, so one full sweep, 180 to 0 and back to 180, takes 360
        /// frames.
        /// </summary>
        private const float LENS_DEGREES_PER_FRAME = LENS_ARC / LENS_PERIOD;
        private float mSwingAngle;

        // Rotation
        private Vector2 mEyeDir;
        private Vector2 mPupilPos;
        private float mTotalSwingDegrees;

        #endregion

        #region Static Members

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THEyeStalk", Create);
        }

        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV)
        {
            return new THEyeStalk(content, npcData, position);
        }

        #endregion

        #region THNPC Implementation

        public THEyeStalk(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            // The spawn point is moved 16 units up before it becomes the position.
            position.Y -= 16.0f;

            mPosition = position;
            mSprite.PlayAnimation("Idle", true);
            mSprite.SetPosition(position);

            // The lens is a separate sprite built from the body's sprite data and texture. It
            // plays Pupil and is drawn on top in Draw.
            mLensSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
            mLensSprite.PlayAnimation("Pupil", true);

            mSpawners = new List<THParticleSpawner>();
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

            for (int i = 0; i < NUM_SPAWNERS; ++i)
            {
                // Both spawners use the same "EyeStalkGas" data. An emission scale of 0 keeps them
                // silent until a FIRE frame.
                THParticleSpawner spawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("EyeStalkGas"), DalviLin.mGame.GetSpriteEffect());
                mSpawners.Add(spawner);
                spawner.SetEmissionScale(0.0f);
            }

            mFiringRange = FIRING_RANGE;

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("EyeStalkGas");
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // Fetches again, by the held weapon's name, the instance the weapon factory gives for
            // the room being entered.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
        }

        public override void Die()
        {
            // The spawners are removed before the base death runs. Nulling the list ends emission
            // and damage, and makes a later Die or Glitch skip removal.
            if (mSpawners != null)
            {
                THParticleManager mgr = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

                for (int i = 0; i < mSpawners.Count; ++i)
                {
                    mgr.RemoveSpawner(mSpawners[i]);
                }
            }
            mSpawners = null;

            base.Die();
        }

        public override void Glitch(THGlitchType glitchType)
        {
            if (mSpawners != null)
            {
                THParticleManager mgr = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

                for (int i = 0; i < mSpawners.Count; ++i)
                {
                    mgr.RemoveSpawner(mSpawners[i]);
                }
            }
            // Glitch nulls the list, which stops emission and damage for the rest of this
            // object's life.
            mSpawners = null;

            base.Glitch(glitchType);
        }

        /// <summary>
        /// The spawners are removed from the manager here, but the list is kept. The damage loop in
        /// UpdateInternal still reaches them after this.
        /// </summary>
        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();

            if (mSpawners != null)
            {
                THParticleManager mgr = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

                for (int i = 0; i < mSpawners.Count; ++i)
                {
                    mgr.RemoveSpawner(mSpawners[i]);
                }
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // While stunned, both the sweep and the firing logic are frozen. The gas damage
                // and the lens placement below still run.
                if (mDamageStunFrames == 0)
                {
                    if (mState == EyeStalkState.IDLE)
                    {
                        // Triangle wave from the running total. At 90, 90 % 360 - 180 = -90, which
                        // gives 90. At 270 the result is 90 as well. The angle falls from 180 to 0
                        // and climbs back.
                        mTotalSwingDegrees += elapsedFrames * LENS_DEGREES_PER_FRAME;
                        mSwingAngle = mTotalSwingDegrees % 360;
                        mSwingAngle -= 180;
                        mSwingAngle = (float)Math.Abs(mSwingAngle);

                        float angle = MathHelper.ToRadians(mSwingAngle);
                        mEyeDir = THUtil.GetVectorFromAngle(angle);

                        mROFCounter -= elapsedFrames;
                        // The check needs a value below zero. Clamping to zero then makes every
                        // later frame check again until an attack starts.
                        if (mROFCounter < 0)
                        {
                            mROFCounter = 0;

                            THCharacter target = GetTargetEnemy();
                            if (target != null)
                            {
                                if (target.IsAlive())
                                {
                                    Vector2 muzzlePosition = mSprite.GetAttachmentPoint("EyePos");
                                    THCollidable bounds = target.GetWorldHurtBounds();
                                    RectangleF rect = bounds.CreateBoundingRect();
                                    Vector2 delta = rect.Center - muzzlePosition;
                                    float distToThrust = delta.Length();
                                    if (distToThrust <= mFiringRange)
                                    {
                                        // The ray is cast along the sweep direction, not straight
                                        // at the target. Its length is the distance to the
                                        // target's centre.
                                        THRay ray = new THRay(muzzlePosition, mEyeDir, distToThrust);
                                        float? collisionResults = THAIComponent.HasLineOfSight(ray, DalviLin.GetGameplay().GetCurrentTileMapGroup(), rect);
                                        // A non-null result starts the attack. A null result
                                        // leaves the counter at zero, so the check repeats next
                                        // frame.
                                        if (collisionResults != null)
                                        {
                                            mSprite.PlayAnimation("Attack", true);

                                            mState = EyeStalkState.FIRE;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (mState == EyeStalkState.FIRE)
                    {
                        if (mSpawners != null)
                        {
                            THSprite sprite = (THSprite)mSprite;
                            THFrameData currentFrame = sprite.GetCurrentFrame();
                            // Gas comes out only on frames flagged FIRE. The steam sound plays
                            // once, when such a frame is new.
                            if (currentFrame.mFrameFlags == THFrameFlags.FIRE)
                            {
                                if (mSprite.IsNewFrame())
                                {
                                    PlayAdditionalSound("Steam", mPosition);
                                }
                                // Spawner i follows the sprite attachment with index i, both its
                                // point and its angle, so the animation places and aims each jet.
                                for (int i = 0; i < mSpawners.Count; ++i)
                                {
                                    Vector2 spawnPt = sprite.GetAttachmentPoint(i);
                                    mSpawners[i].SetPosition(spawnPt);
                                    mSpawners[i].SetEmissionScale(1.0f);

                                    float angle = sprite.GetAttachmentAngle(i);
                                    mSpawners[i].SetRotation(angle);
                                }
                            }
                        }

                        // When the attack ends, the state goes back to IDLE, the FIRING_RATE delay
                        // restarts and both jets go silent.
                        if (mSprite.IsFinished())
                        {
                            mSprite.PlayAnimation("Idle", true);

                            mState = EyeStalkState.IDLE;
                            mROFCounter = FIRING_RATE;

                            if (mSpawners != null)
                            {
                                for (int i = 0; i < mSpawners.Count; ++i)
                                {
                                    mSpawners[i].SetEmissionScale(0.0f);
                                }
                            }
                        }
                    }
                }
            }

            // Runs every frame while the list exists, even when dead, paused or stunned. The loop
            // bound NUM_SPAWNERS matches the count allocated in the constructor.
            if (mSpawners != null)
            {
                for (int i = 0; i < NUM_SPAWNERS; ++i)
                {
                    mSpawners[i].GetBuffer().ComputeDamage(this, THAllegiance.FOE, mWeapon, 0.85f);
                }
            }

            base.UpdateInternal(elapsedFrames);

            // The pupil is placed after the base update, so it uses this frame's EyePos. The pivot
            // is shifted by 0.5 on each axis, then moved PUPIL_OFFSET units along mEyeDir.
            Vector2 pivot = mSprite.GetAttachmentPoint("EyePos");
            pivot.X += 0.5f;
            pivot.Y += 0.5f;
            mPupilPos = pivot + (mEyeDir * PUPIL_OFFSET);
            mLensSprite.SetPosition(mPupilPos);
            mLensSprite.Update(elapsedFrames);
        }

        /// <summary>
        /// The body draws first. The lens then gets its own Begin/End batch using the caller's
        /// effect, inside BeginNPCDraw and EndNPCDraw. It is drawn once for each pass of the
        /// effect's current technique.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);

            if (mIsAlive)
            {
                if (mSprite != null)
                {
                    if (mLensSprite.GetVisible())
                    {
                        BeginNPCDraw(effect);

                        spriteBatch.Begin(SpriteSortMode.Deferred, blendState: BlendState.NonPremultiplied, samplerState: SamplerState.PointWrap, depthStencilState: DepthStencilState.None, rasterizerState: RasterizerState.CullNone, effect: effect);

                        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                        {
                            mLensSprite.Draw(spriteBatch);
                        }

                        spriteBatch.End();

                        EndNPCDraw();
                    }
                }
            }
        }

        #endregion
    };
}
