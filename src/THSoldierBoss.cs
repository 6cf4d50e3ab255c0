/*
 * A boss enemy that repeats a cycle of idle, reload, firing and walking. While dying it destroys
 * its growth nodes one at a time before handing over to the base death timers. UpdateInternal
 * advances the state machine each frame, and the SwitchTo methods reset the shared frame counters
 * and pick the next animation. The value from GetDamageAmount shortens waits and aux fire
 * intervals as the boss is hurt. Both weapons are fetched in OnRoomEnter, so UpdateInternal must
 * not run before it. BeginDeath resets the counters that the dying branch of UpdateInternal reads.
 */
namespace WelveRex
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using System;

    internal class THSoldierBoss : THBoss
    {
        public float mElapsedFrames;
        /// <summary>
        /// Index of the next proxy layer "NodeN" to destroy. The dying branch runs while this is at
        /// most 5, so it stops after case 5 raises it to 6.
        /// </summary>
        private int mGrowthNodesExploded;
        /// <summary>
        /// Countdown in frames. BeginDeath sets it to 0 so the first node goes on the first dying
        /// update, and each later node follows 30 frames after the one before.
        /// </summary>
        private float mGrowthDeathCounter;
        /// <summary>
        /// Frames gathered toward the next aux volley while idle. Every state switch zeroes it.
        /// </summary>
        private float mROFCounter;
        /// <summary>
        /// Its parity chooses the aux muzzle pair: even fires 0 and 1, odd fires 2 and 3.
        /// </summary>
        private int mMuzzleAlternator;
        private float mIdleFrames;
        private float mReloadFrames;
        /// <summary>
        /// X of the body layer at the start of a walk animation. It is compared with the end X to
        /// find how far the animation moved the body.
        /// </summary>
        private float mWalkStartX;
        /// <summary>
        /// Net steps taken. Starting from 0 with FORWARD, successive walks give 1, 0, -1, 0, 1, so
        /// the value stays between -1 and 1.
        /// </summary>
        private int mStepsTaken;
        private THSoldierBossMovementDir mMovementDir;
        private int mShotsRemaining;
        private THWeapon mAuxWeapon;
        private THWeapon mMainWeapon;
        private THSoldierBossState mState;
        private THMultiSprite mMultiSprite;
        private THMSHierarchyLayer mBodyGroup;

        /// <summary>
        /// The base sprite must be a THMultiSprite, because the cast fails otherwise. The
        /// "BodyGroup" layer is kept so walk displacement can be measured.
        /// </summary>
        public THSoldierBoss(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null)
        {
            this.mMultiSprite = (THMultiSprite) this.mSprite;
            this.mMultiSprite.SetPosition(position);
            this.mBodyGroup = this.mMultiSprite.GetLayer("BodyGroup");
            this.mFacing = THFacingDirs.Left;
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            this.mAuxWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SoldierBossBullet1");
            this.mMainWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SoldierBossDisruptor");
        }

        /// <summary>
        /// After base death handling, records a speedrun checkpoint keyed by the NPC name.
        /// </summary>
        public override void Die()
        {
            base.Die();
            DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(this.mNPCData.mName);
        }

        /// <summary>
        /// Does not call the base. It zeroes the node counters and death ticks so UpdateInternal
        /// can pace the node explosions, and it freezes the sprite's transform animation.
        /// </summary>
        public override void BeginDeath()
        {
            this.mIsDying = true;
            this.mGrowthDeathCounter = 0f;
            this.mGrowthNodesExploded = 0;
            this.mDeathTicks = 0f;
            this.mMultiSprite.SetPauseTransformAnimation(true);
            if (this.mPauseMusicOnDeath)
            {
                DalviLin.mGame.mAudio.SetMusicVolume(0f);
            }
            DalviLin.mGame.GetCurrentSave().AddKeyPoint(this.mNPCData.mName);
        }

        /// <summary>
        /// Only draws while alive. Beats 0 and 2 of each four-beat bar tint red, beat 1 dark red
        /// and beat 3 white.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (this.mIsAlive)
            {
                float nonSyncedBeatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
                Vector4 pulseColor;
                float beatInBar = nonSyncedBeatCount % 4f;
                if (beatInBar < 1f)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else if (beatInBar < 2f)
                {
                    pulseColor = Color.DarkRed.ToVector4();
                }
                else if (beatInBar < 3f)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else
                {
                    pulseColor = Color.White.ToVector4();
                }
                // sin(x + pi/2) equals cos(x). Scaling by 1.5 and then clamping holds the extremes
                // longer before the result maps to 0..1. For example, cos = 1 gives 1.5, which
                // clamps to 1 and maps to 1. Cos = -0.5 gives -0.75, which maps to 0.125.
                float pulse = (float) Math.Sin(((nonSyncedBeatCount * MathHelper.Pi) * this.mNPCData.mPulseRate) + MathHelper.PiOver2);
                pulse *= MAX_ANIMATION_SPEED;
                pulse = MathHelper.Clamp(pulse, -1f, 1f);
                pulse = (pulse + 1f) * 0.5f;
                pulseColor *= pulse;
                // At 25 of 100 HP this is 0.75. The clamp keeps it in 0..1 if HP leaves its range.
                float damageFraction = 1f - (((float) this.mHitPoints) / ((float) this.mMaxHitPoints));
                damageFraction = MathHelper.Clamp(damageFraction, 0f, 1f);
                if (this.mDamageFlashFrames > 0f)
                {
                    effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                }
                // Grows linearly with flash frames, so 20 frames give 0.75. It is sent as x with
                // damage as y.
                float flashStrength = (this.mDamageFlashFrames * 0.75f) / 20f;
                THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(flashStrength, damageFraction, 0f, 0f));
                THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);
                this.mMultiSprite.Draw(spriteBatch);
            }
        }

        /// <summary>
        /// Both branches give two volleys. The fire animation is set not to loop so IsFinished can
        /// mark the end of each volley.
        /// </summary>
        internal void SwitchToFiringState()
        {
            this.mState = THSoldierBossState.FIRING;
            if (this.GetDamageAmount() > 0.66000002622604370)
            {
                this.mShotsRemaining = 2;
            }
            else
            {
                this.mShotsRemaining = 2;
            }
            this.mIdleFrames = 0f;
            this.mROFCounter = 0f;
            this.mSprite.PlayAnimation("SoldierBossFire_H", true);
            this.mMultiSprite.SetLooping(false);
        }

        /// <summary>
        /// Zeroes all timers so the idle wait and the aux fire rhythm restart from scratch.
        /// </summary>
        internal void SwitchToIdleState()
        {
            this.mState = THSoldierBossState.IDLE;
            this.mIdleFrames = 0f;
            this.mReloadFrames = 0f;
            this.mROFCounter = 0f;
            this.mSprite.PlayAnimation("SoldierBossIdle_H", true);
            this.mMultiSprite.SetLooping(true);
        }

        /// <summary>
        /// Plays a roar but keeps the current animation. UpdateInternal then waits RELOAD_FRAMES
        /// divided by the adrenaline factor before firing.
        /// </summary>
        internal void SwitchToReloadState()
        {
            this.GetAdditionalSound("Roar2").Play();
            this.mState = THSoldierBossState.RELOAD;
            this.mIdleFrames = 0f;
            this.mReloadFrames = 0f;
            this.mROFCounter = 0f;
        }

        /// <summary>
        /// At the limits of 1 and -1 the direction reverses. Otherwise it keeps stepping the same
        /// way, giving the forward, back, back, forward pattern.
        /// </summary>
        internal void SwitchToWalkingState() {
            if (mStepsTaken == 1) {
                mStepsTaken--;
                mSprite.PlayAnimation("SoldierBossBackup", true);
                mMovementDir = THSoldierBossMovementDir.BACKWARD;
            } else if (mStepsTaken == -1) {
                mStepsTaken++;
                mSprite.PlayAnimation("SoldierBossWalk", true);
                mMovementDir = THSoldierBossMovementDir.FORWARD;
            } else if (mMovementDir == THSoldierBossMovementDir.FORWARD) {
                mStepsTaken++;
                mSprite.PlayAnimation("SoldierBossWalk", true);
            } else if (mMovementDir == THSoldierBossMovementDir.BACKWARD) {
                mStepsTaken--;
                mSprite.PlayAnimation("SoldierBossBackup", true);
            }
            mState = THSoldierBossState.WALKING;
            mROFCounter = 0f;
            // Applies the new animation's first frame before the body X is read, so mWalkStartX is
            // the starting pose.
            mSprite.Update(0f);
            mWalkStartX = mBodyGroup.GetPosition().X;
            mMultiSprite.SetLooping(false);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (this.mIsAlive && !this.mIsDying)
            {
                float damageAmount = this.GetDamageAmount();
                // With damage 0.5: t = 1.25, so the time stretch is 0.8. Adrenaline becomes 2,
                // which halves the idle wait to 200 frames and reload to 30. The aux interval is
                // 60 frames.
                float t = MathHelper.Lerp(1f, 1.5f, damageAmount);
                this.mSprite.SetTimeStretch(1f / t);
                float adrenalineFactor = MathHelper.Lerp(1f, MAX_ADRENALINE_FACTOR, damageAmount);
                float firingInterval = MathHelper.Lerp(MAX_FIRING_ROF, MIN_FIRING_ROF, damageAmount);
                RectangleF roomBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
                // The states run in the order idle, reload, firing, walking and then idle again.
                if (this.mState == THSoldierBossState.IDLE)
                {
                    this.mIdleFrames += elapsedFrames;
                    if (this.mIdleFrames >= (IDLE_FRAMES / adrenalineFactor))
                    {
                        this.SwitchToReloadState();
                    }
                }
                else if (this.mState == THSoldierBossState.RELOAD)
                {
                    this.mReloadFrames += elapsedFrames;
                    if (this.mReloadFrames >= (RELOAD_FRAMES / adrenalineFactor))
                    {
                        this.SwitchToFiringState();
                    }
                }
                else if (this.mState == THSoldierBossState.FIRING)
                {
                }
                else if (this.mState == THSoldierBossState.WALKING)
                {
                    // Plays the sound when the walk animation crosses key frame 48, and again when
                    // it ends.
                    if ((this.mSprite.GetPreviousFrameIndex() < 48f) && (this.mSprite.GetKeyFrameIndex() >= 48f))
                    {
                        DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play();
                    }
                    if (this.mSprite.IsFinished())
                    {
                        DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play();
                        // The body X is read before SwitchToIdleState changes the animation. The
                        // offset the animation produced is then moved into mPosition. For example,
                        // a start of 100 and an end of 140 give an offset of -40, so mPosition.X
                        // grows by 40.
                        float bodyX = this.mBodyGroup.GetPosition().X;
                        float walkOffset = this.mWalkStartX - bodyX;
                        this.SwitchToIdleState();
                        this.mPosition.X -= walkOffset;
                        this.mSprite.SetPosition(this.mPosition);
                        this.mSprite.Update(0f);
                    }
                }
                if (this.mState == THSoldierBossState.IDLE)
                {
                    this.mROFCounter += elapsedFrames;
                    // The while loop fires several volleys in one update if enough frames have
                    // piled up, and it keeps the remainder.
                    while (this.mROFCounter >= firingInterval)
                    {
                        this.mROFCounter -= firingInterval;
                        if ((this.mMuzzleAlternator & 1) == 0)
                        {
                            this.mAuxWeapon.Fire(this, "MUZ_Aux0", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Aux0").mAngle);
                            this.mAuxWeapon.Fire(this, "MUZ_Aux1", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Aux1").mAngle);
                        }
                        else
                        {
                            this.mAuxWeapon.Fire(this, "MUZ_Aux2", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Aux2").mAngle);
                            this.mAuxWeapon.Fire(this, "MUZ_Aux3", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Aux3").mAngle);
                        }
                        this.mMuzzleAlternator++;
                    }
                }
                else if (this.mState == THSoldierBossState.FIRING)
                {
                    // Crossing key frame 1 fires the three primary muzzles once per play of the
                    // animation. Because of the else-if, the finish check is skipped on that
                    // frame.
                    if ((this.mSprite.GetPreviousFrameIndex() < 1f) && (this.mSprite.GetKeyFrameIndex() >= 1f))
                    {
                        this.mMainWeapon.Fire(this, "MUZ_Primary0", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Primary0").mAngle);
                        this.mMainWeapon.Fire(this, "MUZ_Primary1", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Primary1").mAngle);
                        this.mMainWeapon.Fire(this, "MUZ_Primary2", this.mAllegiance, this.mMultiSprite.GetMuzzle("MUZ_Primary2").mAngle);
                        this.mShotsRemaining--;
                    }
                    else if (this.mSprite.IsFinished())
                    {
                        // After both volleys the boss walks. Otherwise the fire animation restarts
                        // for the next volley.
                        if (this.mShotsRemaining == 0)
                        {
                            this.SwitchToWalkingState();
                        }
                        else
                        {
                            this.mSprite.PlayAnimation("SoldierBossFire_H", true);
                        }
                    }
                }
            }
            else if (this.IsDying() && (this.mGrowthNodesExploded <= 5))
            {
                // Each tick here handles one node index, 30 frames apart.
                this.mGrowthDeathCounter -= elapsedFrames;
                if (this.mGrowthDeathCounter <= 0f)
                {
                    this.mGrowthDeathCounter = 30f;
                    THMSHierarchyLayer proxyLayer = this.mMultiSprite.GetProxyLayer("Node" + this.mGrowthNodesExploded);
                    if (proxyLayer != null)
                    {
                        proxyLayer.mSprite.SetLockToBeat(false);
                    }
                    // The switch uses the value before the increment. Index 4 has no case, so it
                    // only adds a 30-frame pause. Index 5 sets the death ticks to the full
                    // duration and zeroes the explosion ticks for the base update.
                    switch (this.mGrowthNodesExploded++)
                    {
                        case 0:
                            this.GetAdditionalSound("Roar3").Play();
                            proxyLayer.mSprite.PlayAnimation("SoldierNodeBDeath", true);
                            break;

                        case 1:
                            this.GetAdditionalSound("Roar3").Play();
                            proxyLayer.mSprite.PlayAnimation("SoldierNodeADeath", true);
                            break;

                        case 2:
                            this.GetAdditionalSound("Roar3").Play();
                            proxyLayer.mSprite.PlayAnimation("SoldierNodeADeath", true);
                            break;

                        case 3:
                            this.GetAdditionalSound("Roar3").Play();
                            proxyLayer.mSprite.PlayAnimation("SoldierGrowthDeath", true);
                            break;

                        case 5:
                            this.mDeathTicks = this.mNPCData.mDeathDuration;
                            this.mDeathExplosionTicks = 0f;
                            break;
                    }
                }
            }
            // Runs on every update, whatever the state or whether the boss is alive.
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Aux fire interval in frames: 80 at no damage, falling to 40 at full damage.
        /// </summary>
        private static float MAX_FIRING_ROF = 80f;
        private static float MIN_FIRING_ROF = 40f;
        private static float IDLE_FRAMES = 400f;
        private static float RELOAD_FRAMES = 60f;
        private const float GROWTH_DEATH_TIMING = 30f;
        /// <summary>
        /// At full damage, the idle and reload waits are divided by this value.
        /// </summary>
        private static float MAX_ADRENALINE_FACTOR = 3f;
        private const float MAX_ANIMATION_SPEED = 1.5f;
        private const float MIN_ANIMATION_SPEED = 1f;

        /// <summary>
        /// Direction of the most recent walk, read by SwitchToWalkingState when the step count is
        /// 0.
        /// </summary>
        private enum THSoldierBossMovementDir
        {
            FORWARD = 0,
            BACKWARD = 1
        }

        private enum THSoldierBossState {
            IDLE = 0,
            RELOAD = 1,
            WALKING = 2,
            FIRING = 3,
        }

        /// <summary>
        /// SwitchToWalkingState keeps mStepsTaken between these two values.
        /// </summary>
        private const int MAX_STEPS_FORWARD = 1;
        private const int MAX_STEPS_BACKWARD = -1;
    }
}
