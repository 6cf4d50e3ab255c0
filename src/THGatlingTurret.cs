/*
 * Runs a fixed gun turret made of two sprites: a base, which this class draws, and a gun that
 * rotates to aim. A per-frame state machine moves through HIDDEN and EMERGE for underground
 * turrets, then IDLE, WINDUP, ATTACK and COOLDOWN while a target is seen. After idling too long it
 * goes through RETURN_TO_LEVEL and TURN to flip facing. A target counts as seen through a range
 * and field-of-view test from the gun's EyePos, or through a recent melee hit recorded in
 * TakeDamage. The barrel spin is driven by setting frame indices by hand on a paused sprite, and
 * the gun's angle in degrees chases a target angle at a fixed rate.
 */
#region USINGS
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace WelveRex
{
    [THFactory(typeof(THGatlingTurret))]
    internal class THGatlingTurret : THNPC
    {
        #region FACTORY
        /// <summary>
        /// Fetches the projectile weapon and caches the cooldown smoke effect; the ATTACK state
        /// needs mWeapon set here.
        /// </summary>
        override public void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("GattlingTurretProj");
            DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("GatlingCooldown");
        }
        #endregion

        #region DAMAGE
        override public THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Any hit on a hidden turret starts it emerging before the damage itself is applied.
            if (mState == THGatlingTurretState.HIDDEN)
            {
                Emerge();
            }
            
            if (weapon.GetWeaponType() == THWeaponType.MELEE)
            {
                // After a melee hit, the turret treats its target as seen for the next 60 frames,
                // even when the attacker is outside the vision cone.
                mMeleeAttackAwarenessFrames = MELEE_ATTACK_AWARENESS_FRAMES;
            }

            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }
        #endregion

        #region ATTACKS
        /// <summary>
        /// Snaps the gun to the base's Turret attachment and shows the base. It also resumes normal
        /// animation, which WINDUP, ATTACK and COOLDOWN pause so they can step frames by hand, and
        /// restarts the idle count from zero.
        /// </summary>
        private void EnterIdle()
        {
            mPosition = mBaseSprite.GetAttachmentPoint("Turret");
            mSprite.SetPosition(mPosition);
            mBaseSprite.SetVisible(true);
            mState = THGatlingTurretState.IDLE;
            mSprite.SetPaused(false);
            mSprite.PlayAnimation("Idle", true);
            mIdleFrames = .0f;
        }

        /// <summary>
        /// Every sighting calls this, so the 240-frame aggro window restarts for as long as the
        /// target stays seen. With the multiplier at 3, the 180-frame idle limit is reached after
        /// 60 frames. UpdateInternal restores both values once the window runs out.
        /// </summary>
        private void EnterAggro()
        {
            mIdleMultiplier = AGGRO_IDLE_MULTIPLIER;
            mSprite.SetTimeStretch(1.0f / AGGRO_TIME_STRETCH);
            mAggroTicks = AGGRO_FRAMES;
        }

        /// <summary>
        /// Emerging also starts aggro, so a turret that has just surfaced reaches its idle limit
        /// sooner.
        /// </summary>
        private void Emerge()
        {
            mState = THGatlingTurretState.EMERGE;
            mSprite.PlayAnimation("Emerge", true);
            PlayAdditionalSound("Emerge", mPosition, 1.0f);
            EnterAggro();
        }
        #endregion

        #region UPDATE
        /// <summary>
        /// Returns the two-child bounds that cover both the base and the gun.
        /// </summary>
        override public THCollidable GetWorldHurtBounds()
        {
            return mWorldHurtBounds;
        }

        override protected void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Melee awareness counts down and is clamped at zero.
                mMeleeAttackAwarenessFrames -= elapsedFrames;
                if (mMeleeAttackAwarenessFrames < .0f)
                {
                    mMeleeAttackAwarenessFrames = .0f;
                }

                // While damage-stunned, the whole AI and aiming block is skipped; only the base
                // sprite update and the hurt-bounds refresh below still run.
                if (mDamageStunFrames == .0f)
                {
                    mAggroTicks -= elapsedFrames;
                    if (mAggroTicks <= .0f)
                    {
                        mAggroTicks = .0f;
                        mIdleMultiplier = 1.0f;
                        mSprite.SetTimeStretch(1.0f);
                    }

                    mCooldownFrames -= elapsedFrames;
                    if (mCooldownFrames <= .0f)
                    {
                        mCooldownFrames = .0f;
                    }

                    THCharacter target = GetTargetEnemy();
                    Vector2 aimingVec = Vector2.UnitX;
                    Vector2 aimPos;
                    float targetDist;
                    float aimAngle;
                    // This is filled in only when the target is alive. The aiming code reads it
                    // only when bEnemyInSight is true, which can only happen after it was set.
                    THCollidable targetWorldHurtBounds = default(THCollidable);
                    bool bEnemyInSight = false;

                    // The muzzle position is sampled before the state switch, and it is where the
                    // cooldown smoke appears when a volley ends.
                    Vector2 idleAttachment = mSprite.GetAttachmentPoint("Muzzle0");
                    if (target != null && target.IsAlive())
                    {
                        mSprite.GetAttachmentPointAndAngle("EyePos", out aimPos, out aimAngle);
                        targetWorldHurtBounds = target.GetWorldHurtBounds();
                        // A recent melee hit skips the cone test entirely.
                        if (mMeleeAttackAwarenessFrames > 0)
                        {
                            bEnemyInSight = true;
                            EnterAggro();
                        }
                        else
                        {
                            // The target's hurt bounds must lie within 216 units of EyePos and
                            // inside a 120-degree cone around the eye's angle.
                            if (THAIComponent.IsEnemyInRangeAndFOV(targetWorldHurtBounds, aimPos, aimAngle, VISION_RANGE, MathHelper.ToRadians(FOV), out targetDist))
                            {
                                bEnemyInSight = true;
                                EnterAggro();
                            }
                        } 
                    }

                    switch (mState)
                    {
                        case THGatlingTurretState.HIDDEN:
                            if (bEnemyInSight)
                            {
                                Emerge();
                            }
                            break;
                        case THGatlingTurretState.EMERGE:
                            if (mSprite.IsFinished())
                            {
                                EnterIdle();
                                // Setting the idle count to the 180-frame limit means that unless
                                // a target is seen on the next frame, IDLE moves straight on to
                                // RETURN_TO_LEVEL and the turret turns around.
                                mIdleFrames = IDLE_FRAMES;
                            }
                            break;
                        case THGatlingTurretState.IDLE:
                            if (bEnemyInSight)
                            {
                                // The windup animation is paused and stepped by hand in the WINDUP
                                // case, with its rate rising as the windup goes on.
                                mState = THGatlingTurretState.WINDUP;
                                mSprite.PlayAnimation("Windup", true);
                                mSprite.SetPaused(true);
                                mWindupFrames = .0f;
                            }
                            else
                            {
                                // Idle time grows only while no target is seen, and it is scaled
                                // by the aggro multiplier.
                                mIdleFrames += elapsedFrames * mIdleMultiplier;
                                if (mIdleFrames >= IDLE_FRAMES)
                                {
                                    mState = THGatlingTurretState.RETURN_TO_LEVEL;

                                    // weirdness: we need to keep track of the targeted angle so the animation will reach the end in slow motion
                                    if (mFacing == THFacingDirs.Left)
                                    {
                                        // The level rest angle is 180 degrees when facing left and
                                        // 0 when facing right. IDLE_FRAMES, which is 180, is used
                                        // as that angle here and elsewhere.
                                        mTargetAngle = IDLE_FRAMES;
                                    }
                                    else
                                    {
                                        mTargetAngle = .0f;
                                    }
                                }
                            }
                            break;
                        case THGatlingTurretState.RETURN_TO_LEVEL:
                            // Exact equality is reached because the angle step below snaps
                            // mTurretAngle onto mTargetAngle once the two are within one step.
                            if (mTurretAngle == mTargetAngle)
                            {
                                mSprite.PlayAnimation("Turn", true);
                                mState = THGatlingTurretState.TURN;
                            }
                            break;
                        case THGatlingTurretState.TURN:
                            if (mSprite.IsFinished())
                            {
                                // Flips both the NPC and its gun sprite, sets both angles to the
                                // new rest angle, and goes back to IDLE with a fresh idle count.
                                if (mFacing == THFacingDirs.Right)
                                {
                                    SetFacing(THFacingDirs.Left);
                                    mSprite.SetFacing(THFacingDirs.Left);
                                    mTurretAngle = mTargetAngle = IDLE_FRAMES;
                                }
                                else
                                {
                                    SetFacing(THFacingDirs.Right);
                                    mSprite.SetFacing(THFacingDirs.Right);
                                    mTurretAngle = mTargetAngle = .0f;
                                }
                                EnterIdle();
                            }
                            break;
                        case THGatlingTurretState.WINDUP:
                            mKeyFrameTicks += elapsedFrames;
                            // The frames per key frame shrink linearly from 6 at the start to 3 at
                            // the end of the 60-frame windup. At 30 frames it is 4.5.
                            float framesPerKeyFrame = MathHelper.Lerp(MAX_FRAMES_PER_KEYFRAME, MIN_FRAMES_PER_KEYFRAME, mWindupFrames / WINDUP_FRAMES);
                            if (mKeyFrameTicks >= framesPerKeyFrame)
                            {
                                // Subtracting instead of zeroing keeps the leftover ticks, so
                                // uneven frame times do not slow the spin.
                                mKeyFrameTicks -= framesPerKeyFrame;
                                mShotKeyFrame++;
                                // Three key frames make one barrel rotation, and each full
                                // rotation plays a clack.
                                if (mShotKeyFrame >= KEYFRAMES_PER_ROTATION)
                                {
                                    mShotKeyFrame = 0;
                                    GetAdditionalSound("GatlingClack").Play(mPosition, CLACK_PITCH);
                                }

                                mSprite.SetFrameIndex(mShotKeyFrame);
                            }

                            mWindupFrames += elapsedFrames;
                            if (mWindupFrames >= WINDUP_FRAMES)
                            {
                                // Loads a 24-shot volley and shows FireLoop, which is also paused
                                // so it can be stepped by hand.
                                mState = THGatlingTurretState.ATTACK;
                                mShotsRemaining = SHOTS_PER_VOLLEY;
                                mSprite.PlayAnimation("FireLoop", false);
                                mSprite.SetPaused(true);
                            }
                            break;
                        case THGatlingTurretState.ATTACK:
                            // At the top rate of one key frame every 3 frames, a rotation takes 9
                            // frames and fires one shot. A 24-shot volley therefore lasts about
                            // 216 frames when elapsedFrames is 1.
                            if (mShotsRemaining > 0)
                            {
                                mKeyFrameTicks += elapsedFrames;
                                if (mKeyFrameTicks >= MIN_FRAMES_PER_KEYFRAME)
                                {
                                    mKeyFrameTicks -= MIN_FRAMES_PER_KEYFRAME;
                                    mShotKeyFrame++;
                                    if (mShotKeyFrame >= KEYFRAMES_PER_ROTATION)
                                    {
                                        mShotKeyFrame = 0;
                                        // Shots leave along the muzzle attachment's current angle,
                                        // so they follow the gun's present aim.
                                        float muzzleAngle = mSprite.GetAttachmentAngle("Muzzle0");
                                        mWeapon.Fire(this, "Muzzle0", GetAllegiance(), muzzleAngle);
                                        GetAdditionalSound("GatlingClack").Play(mPosition, CLACK_PITCH);
                                        mShotsRemaining--;
                                    }

                                    mSprite.SetFrameIndex(mShotKeyFrame);
                                }
                            }
                            else
                            {
                                // The volley is spent: the turret switches to cooldown, with the
                                // windup animation paused for manual stepping.
                                mCooldownFrames = COOLDOWN_FRAMES;
                                mState = THGatlingTurretState.COOLDOWN;
                                mSprite.PlayAnimation("Windup", false);
                                mSprite.SetPaused(true);
                                // The smoke appears at the muzzle point captured before the switch
                                // and is mirrored to match the facing. The result is checked for
                                // null before the flip.
                                THSpriteExplosion spriteExp = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GatlingCooldown", idleAttachment, null, null, GetAllegiance());
                                if (spriteExp != null)
                                {
                                    if (mFacing == THFacingDirs.Right)
                                    {
                                        spriteExp.mSprite.SetFlip(SpriteEffects.None);
                                    }
                                    else
                                    {
                                        spriteExp.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                                    }
                                }
                            }
                            break;
                        case THGatlingTurretState.COOLDOWN:
                            // The barrels keep spinning at the top rate and clacking, without
                            // firing, until the cooldown counter runs out.
                            mKeyFrameTicks += elapsedFrames;
                            if (mKeyFrameTicks >= MIN_FRAMES_PER_KEYFRAME)
                            {
                                mKeyFrameTicks -= MIN_FRAMES_PER_KEYFRAME;
                                mShotKeyFrame++;
                                if (mShotKeyFrame >= KEYFRAMES_PER_ROTATION)
                                {
                                    mShotKeyFrame = 0;
                                    GetAdditionalSound("GatlingClack").Play(mPosition, CLACK_PITCH);
                                }

                                mSprite.SetFrameIndex(mShotKeyFrame);
                            }

                            mCooldownFrames -= elapsedFrames;
                            if (mCooldownFrames <= 0)
                            {
                                EnterIdle();
                            }
                            break;
                    }

                    // The gun sprite's flip is set again from the facing on every frame.
                    if (mFacing == THFacingDirs.Left)
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }

                    // Only the idle and combat states aim at the target. While the turret is
                    // hidden, emerging, levelling or turning, the target angle is held at the rest
                    // angle for its current facing.
                    if (mState != THGatlingTurretState.TURN && mState != THGatlingTurretState.RETURN_TO_LEVEL && mState != THGatlingTurretState.HIDDEN && mState != THGatlingTurretState.EMERGE)
                    {
                        // With no sighting, the target angle keeps its last value and the gun
                        // holds its aim.
                        if (bEnemyInSight)
                        {
                            Vector2 toTarget = targetWorldHurtBounds.mCenter - mPosition;
                            float len = toTarget.Length();
                            Vector2 normToTarget = toTarget / len;

                            float minAngle = MathHelper.ToRadians(MIN_TURRET_ANGLE);
                            float maxAngle = MathHelper.ToRadians(MAX_TURRET_ANGLE);
                            Vector2 clampedAimingVec;
                            // The direction is clamped to within 45 degrees above or below level
                            // for the current facing, then turned into a target angle in degrees.
                            THUtil.ClampAimingVector(normToTarget, minAngle, maxAngle, mFacing, out clampedAimingVec);
                            mTargetAngle = MathHelper.ToDegrees(THUtil.GetAngleFromVector(clampedAimingVec));
                        }
                    }
                    else if (mFacing == THFacingDirs.Left)
                    {
                        mTargetAngle = IDLE_FRAMES;
                    }
                    else
                    {
                        mTargetAngle = 0;
                    }

                    // can't use angle modular because of the jump from 360 to 0, doh
                    if (mTurretAngle - mTargetAngle > 180.0f)
                    {
                        mTargetAngle += 360;
                    }
                    else if (mTurretAngle - mTargetAngle < -180)
                    {
                        mTurretAngle += 360;
                    }

                    // The gun moves at most 2 degrees per elapsed frame and snaps to the target
                    // once it is closer than one step. For example, 1.5 degrees short with
                    // elapsedFrames at 1 lands exactly on the target, which the RETURN_TO_LEVEL
                    // check relies on.
                    if (mTargetAngle - mTurretAngle >= DEGREES_PER_FRAME * elapsedFrames)
                    {
                        mTurretAngle += DEGREES_PER_FRAME * elapsedFrames;
                    }
                    else if (mTargetAngle - mTurretAngle <= -DEGREES_PER_FRAME * elapsedFrames)
                    {
                        mTurretAngle -= DEGREES_PER_FRAME * elapsedFrames;
                    }
                    else
                    {
                        mTurretAngle = mTargetAngle;
                    }
                    float fireAngle = mTurretAngle;
                    // The gun sprite is mirrored when facing left, so 180 degrees is added to turn
                    // the stored angle into the sprite's rotation.
                    if (mFacing == THFacingDirs.Left)
                    {
                        fireAngle += 180.0f;
                    }
                    mSprite.SetAngle(MathHelper.ToRadians(fireAngle));
                }

                // This also runs while stunned: the base keeps animating and both hurt-bound slots
                // are refreshed from the current sprites.
                mBaseSprite.Update(elapsedFrames);
                mWorldHurtBounds.SetChild(mBaseSprite.GetWorldHurtBounds(), 0);
                mWorldHurtBounds.SetChild(mSprite.GetWorldHurtBounds(), 1);
            }
            base.UpdateInternal(elapsedFrames);
        }
        #endregion

        #region DRAW
        /// <summary>
        /// Draws the base sprite in its own sprite batch, once for each pass of the NPC effect,
        /// only while the turret is alive and the base is visible. The base class draw runs
        /// afterwards in every case.
        /// </summary>
        override public void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive)
            {
                if (mSprite != null && mBaseSprite.GetVisible())
                {
                    BeginNPCDraw(effect);
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        mBaseSprite.Draw(spriteBatch);
                    }
                    spriteBatch.End();
                    EndNPCDraw();
                }
            }

            base.Draw(spriteBatch, camera, effect);
        }
        #endregion

        #region INIT
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THGatlingTurret", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THGatlingTurret(content, mapObject, npcData, position, flipH);
        }

        public THGatlingTurret(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            // The base is a second sprite that shares the gun sprite's sprite data and texture and
            // plays its own BaseIdle animation.
            mBaseSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mBaseSprite.PlayAnimation("BaseIdle", true);
            mBaseSprite.SetPosition(position);

            bool bUnderground = false;
            if (mapObject != null)
            {
                // The Underground property is compared without regard to case. Any value other
                // than TRUE, or a missing property, leaves the turret above ground.
                string underground = mapObject.mProperties.GetProperty("Underground");
                if (underground != null)
                {
                    underground = underground.ToUpperInvariant();
                    if (underground == "TRUE")
                    {
                        bUnderground = true;
                    }
                }
            }

            if (bUnderground)
            {
                // A hidden turret stays at its spawn point with the base invisible, playing Hidden
                // until Emerge is called.
                mState = THGatlingTurretState.HIDDEN;
                mPosition = position;
                mBaseSprite.SetVisible(false);
                mSprite.SetPosition(mPosition);
                mSprite.PlayAnimation("Hidden", true);
            }
            else
            {
                // EnterIdle places the gun at the base's Turret attachment instead of at the spawn
                // point.
                EnterIdle();
            }

            // flipH makes the turret face left with a rest angle of 180 degrees; flipV is ignored.
            if (flipH)
            {
                mFacing = THFacingDirs.Left;
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                mTurretAngle = mTargetAngle = IDLE_FRAMES;
            }
            else
            {
                mTurretAngle = mTargetAngle = .0f;
            }

            // Child 0 is the base and child 1 is the gun; UpdateInternal refreshes both slots on
            // every live frame.
            mWorldHurtBounds = new THCollidable(THCollidableType.MULTI, 2);
            mWorldHurtBounds.SetChild(mBaseSprite.GetWorldHurtBounds(), 0);
            mWorldHurtBounds.SetChild(mSprite.GetWorldHurtBounds(), 1);
        }
        #endregion

        #region MEMBERS
        /// <summary>
        /// The constructor overwrites this, since it always sets HIDDEN or calls EnterIdle.
        /// </summary>
        THGatlingTurretState mState = THGatlingTurretState.IDLE;
        #region CONST
        const int SHOTS_PER_VOLLEY              = 24;
        const int KEYFRAMES_PER_ROTATION        = 3;
        const float MAX_FRAMES_PER_KEYFRAME     = 6;
        const float MIN_FRAMES_PER_KEYFRAME     = 3;
        const float CLACK_PITCH                 = 1.5f;
        /// <summary>
        /// The current barrel key frame cycles from 0 to 2. WINDUP, ATTACK and COOLDOWN share it
        /// and never reset it, so the spin carries on between them.
        /// </summary>
        int mShotKeyFrame                       = 0;
        #region CONST
        const float VISION_RANGE                = 216.0f;
        const float FOV                         = 120.0f;   
        /// <summary>
        /// These limits are in degrees relative to level, and the aiming code passes them to the
        /// clamp.
        /// </summary>
        const float MIN_TURRET_ANGLE            = -45.0f;
        const float MAX_TURRET_ANGLE            = 45.0f;
        const float DEGREES_PER_FRAME           = 2.0f;
        const float MELEE_ATTACK_AWARENESS_FRAMES = 60;
        #endregion
        /// <summary>
        /// Tick accumulator for stepping key frames by hand, carried across the spinning states.
        /// </summary>
        float mKeyFrameTicks                    = 0;
        /// <summary>
        /// These angles are in degrees. After the wrap handling they can go past 360.
        /// </summary>
        float mTargetAngle                      = 0.0f;
        float mTurretAngle                      = 0.0f;
        #endregion
        int mShotsRemaining                     = SHOTS_PER_VOLLEY;
        #region CONST
        const float IDLE_FRAMES                 = 180.0f;
        const float AGGRO_FRAMES                = 240.0f;
        const float WINDUP_FRAMES               = 60.0f;
        const float COOLDOWN_FRAMES             = 60.0f;
        const float AGGRO_IDLE_MULTIPLIER       = 3.0f;
        const float AGGRO_TIME_STRETCH          = 3.0f;
        #endregion
        /// <summary>
        /// Frame counters for each state, plus the aggro scale that speeds up the idle count.
        /// </summary>
        float mIdleFrames                       = 0;
        float mWindupFrames                     = 0;
        float mCooldownFrames                   = 0;
        float mAggroTicks                       = 0;
        float mMeleeAttackAwarenessFrames       = 0;
        float mIdleMultiplier                   = 1.0f;
        THWeapon mWeapon;
        THSprite mBaseSprite;
        THCollidable mWorldHurtBounds;
        #endregion

        #region STATES
        /// <summary>
        /// Only underground turrets reach HIDDEN and EMERGE. RETURN_TO_LEVEL and TURN flip the
        /// facing after a long idle.
        /// </summary>
        private enum THGatlingTurretState
        {
            HIDDEN,
            EMERGE,
            IDLE,
            RETURN_TO_LEVEL,
            TURN,
            WINDUP,
            ATTACK,
            COOLDOWN,
        }
        #endregion
    }
}
