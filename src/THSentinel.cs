/*
 * Drives a stationary multi-part boss that cycles through emerging, idle, retracting and retracted
 * states. While idle it runs a laser cycle of cooldown, then a magenta targeting beam, then the
 * damaging eye laser, and it fires four mandible muzzles on a fixed interval. After enough weapon
 * damage it retracts and fires emblem shots at random angles, then emerges again when a timer runs
 * out. UpdateInternal scales elapsed frames by an adrenaline factor from damage taken, so every
 * timer runs faster as health drops, and Draw renders the body, head laser and targeting beam with
 * a beat-synced pulse tint.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    [THFactory(typeof(THSentinel))]
    class THSentinel : THBoss
    {
        #region Type Declarations

        /// <summary>
        /// Bits for the head collision mask: PLAYER stays set, and PLAYER_WEAPON is added only from
        /// SwitchToRetractedState until Emerge clears it.
        /// </summary>
        [Flags]
        enum THMSCollisionFlags : uint
        {
            PLAYER = 1,
            PLAYER_WEAPON = 2,
        }

        #endregion

        /// <summary>
        /// Summed weapon damage, counted outside the retracted state, that triggers a retraction.
        /// </summary>
        private const float DAMAGE_BEFORE_RETRACTING = 1500;
        /// <summary>
        /// Frames used to blend into each new animation.
        /// </summary>
        private const float ANIMATION_BLEND_FRAMES = 15;
        /// <summary>
        /// Timer lengths in frames: 300 retracted, 240 laser attack, 180 cooldown and 90 targeting.
        /// Each counts down in adrenaline-scaled frames, so at a factor of 1.5 the 300 retracted
        /// frames pass in 200 real frames.
        /// </summary>
        private const float RETRACT_FRAMES = 5.0f * 60.0f;
        /// <summary>
        /// Adrenaline runs from 1.0 at no damage to 1.5 at full damage.
        /// </summary>
        private const float MIN_ADRENALINE_FACTOR = 1.0f;
        private const float MAX_ADRENALINE_FACTOR = 1.5f;
        private const float LASER_ATTACK_FRAMES = 4.0f * 60.0f;
        /// <summary>
        /// Frames between mandible volleys and between emblem shots.
        /// </summary>
        private const float MANDIBLE_ROF = 90.0f;
        private const float EMBLEM_ROF = 10.0f;
        private const float COOLDOWN_FRAMES = 3.0f * 60.0f;
        /// <summary>
        /// Width of the targeting beam and the scroll rate of its texture.
        /// </summary>
        private const float MAX_TARGETING_WIDTH = 3.0f;
        private const float TARGETING_SCROLL_RATE = 0.25f;
        private const float TARGETING_DURATION = 60.0f * 1.5f;

        /// <summary>
        /// Transitions: EMERGING goes to IDLE when its animation ends, IDLE goes to RETRACTING
        /// through TakeDamage, RETRACTING goes to RETRACTED when its animation ends, and RETRACTED
        /// goes to EMERGING when mRetractFrames runs out.
        /// </summary>
        private enum THSentinelState
        {
            EMERGING,
            IDLE,
            RETRACTING,
            RETRACTED
        }

        public float mElapsedFrames;
        private float mRetractFrames;
        /// <summary>
        /// Starts full, so the first laser cycle begins only after a whole cooldown.
        /// </summary>
        private float mCoolDownTicks = COOLDOWN_FRAMES;
        /// <summary>
        /// Countdowns that get their interval added back when they fire, which keeps any overshoot.
        /// </summary>
        private float mEmblemRof = EMBLEM_ROF;
        private float mMandibleRof = MANDIBLE_ROF;
        /// <summary>
        /// Remaining targeting frames; while above zero, UpdateTargetingLaser keeps the beam shown.
        /// </summary>
        private float mTargetingTicks;
        /// <summary>
        /// Damage collected toward DAMAGE_BEFORE_RETRACTING; zeroed when a retraction starts.
        /// </summary>
        private float mCurrentDamage;
        /// <summary>
        /// Remaining frames of the damaging eye-laser phase.
        /// </summary>
        private float mLaserAttackTicks;

        public THLaser mTargetingLaser;
        private Texture2D mLaserTexture;
        
        private THWeapon mMandibleWeapon;
        /// <summary>
        /// The eye laser is fetched in the constructor, while the mandible and emblem weapons are
        /// fetched in OnRoomEnter.
        /// </summary>
        private THNPCLaser mHeadWeapon;
        private THWeapon mEmblemWeapon;

        private THSentinelState mState = THSentinelState.IDLE;

        /// <summary>
        /// The same object as mSprite, cast once, so the NPC data must give this boss a
        /// THMultiSprite.
        /// </summary>
        private THMultiSprite mMultiSprite;
        /// <summary>
        /// Collision region named COL_VulnerableHead, whose mask the state changes edit.
        /// </summary>
        private THMSCollisionData mHeadCollision;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("Sentinel", new THNPCCreationDelegate(THSentinel.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // Returns null once the save marks Sentinel completed.
            if(!DalviLin.mGame.GetCurrentSave().IsCompleted("Sentinel"))
            {
                return new THSentinel(content, npcData, position);
            }
            return null;
        }

        public THSentinel(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mMultiSprite = (THMultiSprite)mSprite;
            mMultiSprite.SetPosition(position);
            mMultiSprite.EnableScaleRandomization(false);
            mFacing = THFacingDirs.Left;

            // The eye laser is recolored magenta and drawn with alpha rendering to match the
            // targeting beam.
            mHeadWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SentinelEyeLaser") as THNPCLaser;
            THLaser laser = mHeadWeapon.mLaser;
            laser.SetRenderType(THRenderType.Alpha);
            laser.SetColor(new Color(255, 0, 255));
            laser.SetImpactColor(new Color(255, 0, 255));

            mLaserTexture = content.Load<Texture2D>("Art/Textures/Effects/GreyscaleAlphaBeamWide");
            // The targeting beam reuses the eye weapon's sprite data with a wide texture; it
            // starts hidden, deals no damage and shows no impact, so it serves only as a warning
            // line.
            mTargetingLaser = new THLaser(mHeadWeapon, content, mLaserTexture, MAX_TARGETING_WIDTH, mHeadWeapon.mSpriteData, mHeadWeapon.mSpriteTexture, "IonBeamSparks");
            mTargetingLaser.SetColor(new Color(255, 0, 255));
            mTargetingLaser.SetVisible(false);
            mTargetingLaser.ToggleDamage(false);
            mTargetingLaser.ShowImpact(false);
            mTargetingLaser.SetRenderType(THRenderType.Alpha);

            // Normal mask: the head collides with the player only.
            mHeadCollision = mMultiSprite.GetCollision("COL_VulnerableHead");
            mHeadCollision.mCollisionFlags = (uint)THMSCollisionFlags.PLAYER;

            this.SwitchToIdleState();
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            mMandibleWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SentinelHeatSeeker");
            mEmblemWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SentinelSwim");
        }

        /// <summary>
        /// Starts the non-looping emerge animation, whose end the EMERGING case detects through
        /// IsFinished; also removes PLAYER_WEAPON from the head mask.
        /// </summary>
        internal void Emerge()
        {
            this.GetAdditionalSound("Roar2").Play(-1.0f);

            mState = THSentinelState.EMERGING;
            mMultiSprite.PlayAnimation("SentinelEmerge", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(false);
            mHeadCollision.mCollisionFlags = (uint)THMSCollisionFlags.PLAYER;
        }

        internal void SwitchToIdleState()
        {
            mState = THSentinelState.IDLE;
            mMultiSprite.PlayAnimation("SentinelIdle", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(true);
        }

        /// <summary>
        /// Clearing the cooldown, targeting and attack timers makes the laser cycle restart from a
        /// full cooldown once the boss is idle again.
        /// </summary>
        internal void Retract()
        {
            this.GetAdditionalSound("Roar2").Play(-1.0f);

            mState = THSentinelState.RETRACTING;
            mMultiSprite.PlayAnimation("SentinelRetract", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(false);
            mCoolDownTicks = COOLDOWN_FRAMES;
            mTargetingTicks = 0;
            mLaserAttackTicks = 0;
        }

        /// <summary>
        /// Adds PLAYER_WEAPON to the head mask and starts the retract timer.
        /// </summary>
        internal void SwitchToRetractedState()
        {
            mState = THSentinelState.RETRACTED;
            mMultiSprite.PlayAnimation("SentinelRetracted", true, ANIMATION_BLEND_FRAMES);
            mMultiSprite.SetLooping(true);
            mHeadCollision.mCollisionFlags = (uint)THMSCollisionFlags.PLAYER | (uint)THMSCollisionFlags.PLAYER_WEAPON;
            mRetractFrames = RETRACT_FRAMES;
        }

        /// <summary>
        /// Starts the targeting phase; the IDLE case counts mTargetingTicks down and then switches
        /// to the real laser.
        /// </summary>
        internal void FireLaser()
        {
            DalviLin.mGame.mAudio.mLaserTargetSound.Play();
            mTargetingLaser.SetVisible(true);
            mTargetingTicks = TARGETING_DURATION;
        }

        /// <summary>
        /// On each frame with targeting ticks left, the beam runs 960 units from the muzzle along
        /// muzzleAngle: rotating (960, 0) by π/2 puts the end at about the muzzle plus (0, 960).
        /// Once the ticks run out, the beam is hidden.
        /// </summary>
        internal void UpdateTargetingLaser(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
        {
            if(mTargetingTicks > 0)
            {
                Matrix rotationMatrix = Matrix.CreateRotationZ(muzzleAngle);

                float laserWidth = 960.0f;
                Vector2 endPos = Vector2.Zero;
                endPos.X += laserWidth;

                mTargetingLaser.SetVisible(true);
                mTargetingLaser.SetStartPos(muzzlePos);
                mTargetingLaser.SetEndPos(muzzlePos + Vector2.Transform(endPos, rotationMatrix));
                mTargetingLaser.SetScrollRate(TARGETING_SCROLL_RATE);
                mTargetingLaser.Update(elapsedFrames, character);

                return;
            }

            mTargetingLaser.SetVisible(false);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Only wounds outside the retracted state count, and each adds weapon.GetDamage().
            // With 100-damage hits the 15th wound retracts the boss, and any excess is dropped by
            // the reset to zero.
            THDamageResult damageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            if (damageResult == THDamageResult.WOUNDED && mState != THSentinelState.RETRACTED)
            {
                mCurrentDamage += weapon.GetDamage();
                if (mCurrentDamage >= DAMAGE_BEFORE_RETRACTING)
                {
                    mCurrentDamage = 0;
                    this.Retract();
                }
            }

            return damageResult;
        }

        public override void Shutdown()
        {
            // Shuts the targeting beam down before the base shutdown.
            mTargetingLaser.Shutdown();

            base.Shutdown();
        }

        public override void OnHeroDied()
        {
            // Hides both beams when the hero dies.
            mHeadWeapon.mLaser.SetVisible(false);
            mTargetingLaser.SetVisible(false);

            base.OnHeroDied();
        }

        #region Behavior

        /// <summary>
        /// Sets the dying state directly instead of calling base.BeginDeath: hides both beams,
        /// starts the death countdown, freezes transform animation and records a key point in the
        /// save.
        /// </summary>
        public override void BeginDeath()
        {
            mIsDying = true;

            mHeadWeapon.mLaser.SetVisible(false);
            mTargetingLaser.SetVisible(false);

            mDeathTicks = mNPCData.mDeathDuration;
            mDeathExplosionTicks = 0;
            mMultiSprite.SetPauseTransformAnimation(true);

            DalviLin.mGame.GetCurrentSave().AddKeyPoint(this.mNPCData.mName);
        }

        public override void Die()
        {
            // Each object layer of the multi-sprite dies before the base death, and a speedrun
            // checkpoint is recorded afterward.
            foreach (THMSHierarchyLayer layer in mMultiSprite.GetObjectLayers())
            {
                layer.mObject.Die();
            }

            base.Die();
            DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(this.mNPCData.mName);
        }

        public override float GetSpeedFactor()
        {
            // On hard difficulty the data speed factor is raised 5 percent, so 1.0 becomes 1.05;
            // other settings use the base result.
            if(DalviLin.mGame.GetCurrentSave().mDifficulty == THDifficultySetting.HARD)
            {
                return mNPCData.mSpeedFactor * 1.05f;
            }
            return base.GetSpeedFactor();
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mIsDying)
            {
                float damageAmount = GetDamageAmount();

                // The scaled elapsedFrames feeds every timer below, the head weapon, the targeting
                // beam and base.UpdateInternal. Example: a damageAmount of 0.5 gives 1.25, so the
                // 180-frame cooldown passes in 144 real frames.
                float adrenalineFactor = MathHelper.Lerp(MIN_ADRENALINE_FACTOR, MAX_ADRENALINE_FACTOR, damageAmount);
                elapsedFrames *= adrenalineFactor;

                // Passed to the head weapon's Update; true only during the attack phase.
                bool drawLaser = false;
                
                switch (mState)
                {
                    case THSentinelState.EMERGING:

                        if (mMultiSprite.IsFinished())
                        {
                            this.SwitchToIdleState();
                        }

                        break;
                    case THSentinelState.IDLE:

                        // The laser cycle advances one phase at a time through this else-if chain:
                        // cooldown, then targeting, then attack, then cooldown again.
                        if (mCoolDownTicks > 0)
                        {
                            mCoolDownTicks -= elapsedFrames;
                            if (mCoolDownTicks <= 0)
                            {
                                mCoolDownTicks = 0;
                                this.FireLaser();
                            }
                        }
                        else if (mTargetingTicks > 0)
                        {
                            mTargetingTicks -= elapsedFrames;
                            // When targeting ends, hide the warning beam, play the fire sound if
                            // the weapon has one, show the eye laser and start the attack.
                            if (mTargetingTicks <= 0)
                            {
                                mTargetingTicks = 0;
                                mLaserAttackTicks = LASER_ATTACK_FRAMES;
                                mTargetingLaser.SetVisible(false);

                                if (mHeadWeapon.GetFireSoundEffect() != null)
                                {
                                    mHeadWeapon.GetFireSoundEffect().Play();
                                }

                                mHeadWeapon.mLaser.SetVisible(true);
                            }
                        }
                        else if (mLaserAttackTicks > 0)
                        {
                            drawLaser = true;
                            mLaserAttackTicks -= elapsedFrames;
                            mLaserAttackTicks = Math.Max(mLaserAttackTicks, 0);
                            // On the frame the attack ends, drawLaser is cleared so the head
                            // weapon sees false, and the cooldown restarts.
                            if (mLaserAttackTicks <= 0)
                            {
                                mCoolDownTicks = COOLDOWN_FRAMES;
                                drawLaser = false;
                            }
                        }

                        // Mandible volleys run only in IDLE but continue through every laser
                        // phase; adding the interval back keeps any overshoot, though at most one
                        // volley fires per frame. Each of the four muzzles fires at its own
                        // current angle.
                        mMandibleRof -= elapsedFrames;
                        if (mMandibleRof <= 0)
                        {
                            mMandibleRof += MANDIBLE_ROF;
                            mMandibleWeapon.Fire(this, "MUZ_Mandible_0", mAllegiance, mMultiSprite.GetMuzzle("MUZ_Mandible_0").mAngle);
                            mMandibleWeapon.Fire(this, "MUZ_Mandible_1", mAllegiance, mMultiSprite.GetMuzzle("MUZ_Mandible_1").mAngle);
                            mMandibleWeapon.Fire(this, "MUZ_Mandible_2", mAllegiance, mMultiSprite.GetMuzzle("MUZ_Mandible_2").mAngle);
                            mMandibleWeapon.Fire(this, "MUZ_Mandible_3", mAllegiance, mMultiSprite.GetMuzzle("MUZ_Mandible_3").mAngle);
                        }

                        break;
                    case THSentinelState.RETRACTING:

                        if(mMultiSprite.IsFinished())
                        {
                            this.SwitchToRetractedState();
                        }

                        break;
                    case THSentinelState.RETRACTED:

                        // Both emblem muzzles share one angle, lerped between 0 and π by
                        // mRandom.NextFloat().
                        mEmblemRof -= elapsedFrames;
                        if(mEmblemRof <= 0)
                        {
                            mEmblemRof += EMBLEM_ROF;
                            float angle = MathHelper.Lerp(0.0f, (float)Math.PI, mRandom.NextFloat());
                            mEmblemWeapon.Fire(this, "MUZ_Emblem_0", mAllegiance, angle);
                            mEmblemWeapon.Fire(this, "MUZ_Emblem_1", mAllegiance, angle);
                        }

                        // When the retract timer runs out, the boss emerges again.
                        mRetractFrames -= elapsedFrames;

                        if(mRetractFrames <= 0)
                        {
                            mRetractFrames = 0;
                            this.Emerge();
                        }

                        break;
                    default:
                        break;
                }

                // The head muzzle's position and angle drive both the eye laser and the targeting
                // beam on every live frame, whatever the state.
                THMSMuzzleData muzzle = mMultiSprite.GetMuzzle("MUZ_Head_0");
                Vector2 muzzlePos = new Vector2(muzzle.mX, muzzle.mY);
                mHeadWeapon.Update(elapsedFrames, drawLaser, this, muzzlePos, muzzlePos, Vector2.Zero, muzzle.mAngle, muzzle.mAngle, SpriteEffects.None);

                UpdateTargetingLaser(elapsedFrames, muzzlePos, muzzle.mAngle, this);
            }

            base.UpdateInternal(elapsedFrames);
        }

        #endregion

        #region Rendering

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive)
            {
                float beatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
                // The pulse color comes from NPC data on a 0–255 scale and is converted to 0–1.
                Vector4 pulseColor = mNPCData.mPulseColor / 255.0f;
                // Same cosine pulse as the beat count advances; scaling by MAX_ADRENALINE_FACTOR
                // (1.5) before the clamp holds the alpha at 0 or 1 near the troughs and peaks.
                float pulseAlpha = (float)Math.Sin(beatCount * (float)Math.PI * mNPCData.mPulseRate + (float)Math.PI / 2.0f);
                pulseAlpha *= MAX_ADRENALINE_FACTOR;
                pulseAlpha = MathHelper.Clamp(pulseAlpha, -1.0f, 1.0f);
                pulseAlpha = (pulseAlpha + 1.0f) * 0.5f;

                //And then animate
                pulseColor = pulseColor * pulseAlpha;

                float damageAmount = 1.0f - (float)mHitPoints / (float)mMaxHitPoints;
                damageAmount = MathHelper.Clamp(damageAmount, 0.0f, 1.0f);

                // DamageTechnique is used only during a hit flash; ScaleTechnique is used
                // otherwise.
                if (mDamageFlashFrames > 0)
                {
                    effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["ScaleTechnique"];
                }

                // Static reaches 0.75 at 20 flash frames; damageAmount is the fraction of hit
                // points lost.
                float pixelStatic = (mDamageFlashFrames * 0.75f) / 20.0f;
                THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(pixelStatic, damageAmount, 0, 0));

                THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);

                // Draws the body, then the head weapon's foreground, then the targeting beam if it
                // is visible.
                mMultiSprite.Draw(spriteBatch);
                mHeadWeapon.DrawFG(spriteBatch, camera);

                if (mTargetingLaser.GetVisible())
                {
                    mTargetingLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
                }
            }
        }

        #endregion
    }
}
