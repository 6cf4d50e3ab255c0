/*
 * Runs a floating enemy that cannot be hurt while its force shield is up; the shield stays up
 * until the THRoborbLaser spawned in OnAddedToRoom dies and calls OnChildDeath. UpdateInternal
 * drives a state machine. IDLE switches to ATTRACT. ATTRACT steers toward a hover point beside the
 * target and steps a paused turn animation by hand. Once the shield is down and the cooldown has
 * run out, ATTRACT enters BEGIN_FIRE. A FIRE-flagged animation frame then moves to FIRE, and when
 * the fire ticks are spent EndFire returns to ATTRACT. The sub-laser reads GetState to decide when
 * to move and aim. Each live frame also updates the beam weapon and fades the shield sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRex
{
    enum THRoborbState
    {
        IDLE,
        ATTRACT,
        BEGIN_FIRE,
        FIRE
    }

    [THFactory(typeof(THRoborb))]
    internal class THRoborb : THNPC
    {
        #region Constants

        private const float WAVE_PER_BEAT = 0.25f;
        private const float RADIUS = 32f;
        private const float TARGET_X_DISTANCE = 160f;
        private const float MAX_SPEED = 1.5f;
        private const float ACCELERATION = 0.075f;
        private const float AGGRO_RANGE = 192f;
        private const float MOVEMENT_SPEED_BOOST = 1f;

        private const float FIRE_TICKS = 90;
        private const float INITIAL_COOLDOWN = 120;
        private const float COOLDOWN_TICKS = 60;

        private const int NUM_TURN_KEYFRAMES = 7;
        private const float FRAMES_PER_TURN_KEYFRAME = 6f;

        private const float SHIELD_FADE_FRAMES = 15f;

        #endregion

        //------------------------------------------------------------------------------
        public static void AddToFactory()
        {
            // Registers Create under this key so the NPC factory can build the type by name.
            THNPCFactory.AddDelegate("THRoborb", new THNPCCreationDelegate(Create));
        }

        //------------------------------------------------------------------------------
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THRoborb(content, npcData, position, mapObject);
        }
        
        /// <summary>
        /// Starts at COOLDOWN_TICKS, so the first shot comes at least 60 frames of ATTRACT after
        /// the shield drops.
        /// </summary>
        private float mCooldownTicks = COOLDOWN_TICKS;
        private float mFireTicks;
        private float mTotalElapsedFrames;
        /// <summary>
        /// Manual frame index into the paused "Turn" animation: 0 is the right-facing end and
        /// NUM_TURN_KEYFRAMES - 1 (6) is the left-facing end.
        /// </summary>
        private int mCurrentTurnFrame;
        private float mTurnTicks;
        private THRoborbLaser mSubLaser;
        private THNPCFatBeam mWeapon;
        private THRoborbState mState;
        /// <summary>
        /// While this is true, TakeDamage returns NONE and the fire cooldown does not count down.
        /// </summary>
        private bool mForceShieldEnabled = true;
        private float mForceShieldAlpha = 1f;
        private THSprite mForceShieldSprite;
        private RectangleF mBattleBounds;

        //------------------------------------------------------------------------------
        public THRoborb(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {

            // The position argument is replaced by the centre of the map object's bounds, so
            // mapObject must not be null here.
            position = mapObject.GetBounds().Center;

            mSprite.PlayAnimation("Turn", true);
            // Paused so that the frame index, not playback, shows which way the body is turned.
            mSprite.SetPaused(true);
            if (mapObject.mFlipH)
            {
                mFacing = THFacingDirs.Left;
                mCurrentTurnFrame = 6;
            }
            else
            {
                mFacing = THFacingDirs.Right;
                mCurrentTurnFrame = 0;
            }
            mSprite.SetFrameIndex(mCurrentTurnFrame);
            mPosition = position;
            mSprite.SetPosition(position);
            mState = THRoborbState.IDLE;

            // The shield sprite reuses the body's sprite data and texture but plays its own
            // "Shield" animation with a tint.
            mForceShieldSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), mSprite.GetTexture());
            mForceShieldSprite.PlayAnimation("Shield", true);
            mForceShieldSprite.SetTint(new Color(0, 192, 255, 255));
            mForceShieldSprite.SetPosition(mPosition);

            // The weapon entry must produce a THNPCFatBeam, since as yields null for any other
            // type and every later use dereferences the result.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(content, "RoborbBigLaser") as THNPCFatBeam;
        }

        //------------------------------------------------------------------------------
        internal override void OnAddedToRoom(THRoom room)
        {
            List<THGenericRegion> list = room.GetGenericRegionsMatching("BattleBounds");
            // Only the first "BattleBounds" region is used; a room without one makes the index
            // throw ArgumentOutOfRangeException.
            mBattleBounds = list[0].GetBounds().CreateBoundingRect();

            Vector2 subLaserPosition = mSprite.GetAttachmentPoint("SubLaser");
            // The sub-laser starts at the "SubLaser" attachment point. SetParent must come before
            // the sub-laser updates, because it stores the offset from this NPC that the sub-laser
            // keeps from then on.
            mSubLaser = (THRoborbLaser)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetContent(), null, "RoborbLaser", subLaserPosition, false, false);
            mSubLaser.SetParent(this);
            // Added to the gameplay's current room rather than to the room argument.
            DalviLin.GetGameplay().GetCurrentRoom().AddNPCImmediate(mSubLaser);
            base.OnAddedToRoom(room);
        }

        //------------------------------------------------------------------------------
        public override void BeginDeath()
        {
            base.BeginDeath();

            // Guarded so that a trophy already unlocked is not unlocked again.
            if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Roborb))
            {
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Roborb);
            }

            DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);
        }

        //------------------------------------------------------------------------------
        public override void Shutdown()
        {
            mWeapon.Shutdown();
            base.Shutdown();
        }

        //------------------------------------------------------------------------------
        private void BeginFire()
        {
            mState = THRoborbState.BEGIN_FIRE;
            // Unpausing lets the "Fire" animation play; the beam itself waits for the FIRE-flagged
            // frame handled in UpdateInternal.
            mSprite.SetPaused(false);
            mSprite.PlayAnimation("Fire", true);
            mSprite.SetFacing(mFacing);
            PlayAdditionalSound("Chargeup", mSprite.GetAttachmentPoint("Muzzle0"));
        }

        //------------------------------------------------------------------------------
        private void Fire()
        {
            mState = THRoborbState.FIRE;
            // mFireTicks > 0 is what turns the weapon on in UpdateInternal, so the beam lasts 90
            // frames.
            mFireTicks = FIRE_TICKS;
            mWeapon.GetFireSoundEffect().Play(mSprite.GetAttachmentPoint("Muzzle0"));
        }

        //------------------------------------------------------------------------------
        private void EndFire()
        {
            mState = THRoborbState.ATTRACT;
            mCooldownTicks = COOLDOWN_TICKS;

            mSprite.PlayAnimation("Turn", true);
            mSprite.SetPaused(true);
            // The sprite's facing goes back to Right because the turn frame index carries the
            // direction while turning.
            mSprite.SetFacing(THFacingDirs.Right);
            // Restarting from the end that matches mFacing keeps the body pointing where it fired
            // instead of snapping to the other side.
            if (mFacing == THFacingDirs.Left)
            {
                mCurrentTurnFrame = NUM_TURN_KEYFRAMES - 1;
            }
            else
            {
                mCurrentTurnFrame = 0;
            }

            mSprite.SetFrameIndex(mCurrentTurnFrame);
        }

        //------------------------------------------------------------------------------
        internal THRoborbState GetState()
        {
            return mState;
        }

        //-----------------------------------------------------------------------------------
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // With the shield up there is no damage and no base handling at all, so hits have no
            // effect until OnChildDeath lowers the shield.
            if (mForceShieldEnabled)
            {
                return THDamageResult.NONE;
            }
            else
            {
                return base.TakeDamage(weapon, attacker, ref collisionResults);
            }
        }

        //------------------------------------------------------------------------------
        internal void OnChildDeath()
        {
            // Dropping the shield also lets the ATTRACT cooldown start counting toward the first
            // shot.
            mSubLaser = null;
            mForceShieldEnabled = false;
            DalviLin.mGame.mAudio.mForceFieldDeactivateSound.Play(mPosition);
        }

        //------------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            // Keeps the unscaled frame count for the base update, which runs even when the NPC is
            // dead, paused or dying.
            float frames = elapsedFrames;

            if (mIsAlive && !mPaused && !mIsDying)
            {
                // The boost scales only this NPC's own movement and timers; at 1 it leaves the
                // step unchanged.
                elapsedFrames *= MOVEMENT_SPEED_BOOST;
                mTotalElapsedFrames += elapsedFrames;

                Vector2 target = mPosition;
                Vector2 diff = Vector2.Zero;
                THCharacter targetEnemy = GetTargetEnemy();
                // With no target, diff stays zero. IDLE then switches at once, because a length of
                // 0 is below AGGRO_RANGE, and ATTRACT zeroes the velocity.
                if (targetEnemy != null)
                {
                    target = targetEnemy.GetWorldHurtBounds().GetCenter();
                    diff = target - mPosition;
                }

                switch (mState)
                {
                    case THRoborbState.IDLE:
                        if (diff.Length() < AGGRO_RANGE)
                        {
                            mState = THRoborbState.ATTRACT;
                        }
                        break;
                    case THRoborbState.ATTRACT:
                        if (diff != Vector2.Zero)
                        {
                            // Figure out where our target is.
                            Vector2 targetPos = target;
                            // The hover point sits 160 units from the target on this NPC's own
                            // side: a target to the left (diff.X < 0) puts the point 160 to the
                            // target's right, and the reverse otherwise.
                            if (diff.X < 0)
                            {
                                targetPos.X += TARGET_X_DISTANCE;
                            }
                            else
                            {
                                targetPos.X -= TARGET_X_DISTANCE;
                            }

                            // Keep him in the bounds
                            if (targetPos.X < mBattleBounds.X)
                            {
                                targetPos.X = mBattleBounds.X;
                            }
                            else if (targetPos.X > mBattleBounds.Right)
                            {
                                targetPos.X = mBattleBounds.Right;
                            }
                            if (targetPos.Y < mBattleBounds.Y)
                            {
                                targetPos.Y = mBattleBounds.Y;
                            }
                            else if (targetPos.Y > mBattleBounds.Bottom)
                            {
                                targetPos.Y = mBattleBounds.Bottom;
                            }

                            // Float up and down
                            Vector2 waveMotion = DalviLinObject.ComputeWaveMotion(mTotalElapsedFrames, 0f, WAVE_PER_BEAT, WAVE_PER_BEAT, RADIUS, RADIUS);
                            // Only the vertical part of the wave is used, a bob of radius 32
                            // driven by the total elapsed frames.
                            targetPos.Y += waveMotion.Y;

                            // Figure out the direction we need to go.
                            Vector2 distance = targetPos - mPosition;
                            float desiredDistance = distance.Length();
                            Vector2 desiredDir;
                            if (desiredDistance > 0)
                            {
                                desiredDir = distance / desiredDistance;
                            }
                            else
                            {
                                desiredDir = Vector2.Zero;
                            }

                            // Increase our speed
                            float maxSpeed;
                            if (mVelocity != Vector2.Zero)
                            {
                                // The cap is the larger of MAX_SPEED and the current speed, so a
                                // speed above 1.5 is never raised further but is not cut back
                                // either.
                                maxSpeed = MathHelper.Max(MAX_SPEED, mVelocity.Length());
                            }
                            else
                            {
                                maxSpeed = MAX_SPEED;
                            }
                            // From rest toward a fixed direction, speed grows by 0.075 per frame
                            // and reaches the 1.5 cap after 20 frames.
                            Vector2 accelAmount = desiredDir * ACCELERATION * elapsedFrames;
                            mVelocity += accelAmount;
                            float vLen = MathHelper.Min(maxSpeed, mVelocity.Length());
                            // vLen is zero only when the velocity is zero, where Normalize would
                            // give NaN.
                            if (vLen != 0)
                            {
                                Vector2 normalized = Vector2.Normalize(mVelocity);
                                mVelocity = normalized * vLen;
                            }

                        }
                        else
                        {
                            mVelocity = Vector2.Zero;
                        }

                        // Move.
                        mPosition += mVelocity * elapsedFrames;

                        // Check if we can fire
                        if (!mForceShieldEnabled)
                        {
                            // Counts down only while the shield is down. At zero it holds until
                            // the body faces the target's side and the target is within 24 units
                            // vertically.
                            mCooldownTicks -= elapsedFrames;
                            if (mCooldownTicks <= 0)
                            {
                                mCooldownTicks = 0;

                                // diff was measured before this frame's move, so the check uses
                                // the offset from the start of the frame.
                                if((mFacing == THFacingDirs.Left && diff.X < 0) ||
                                    (mFacing == THFacingDirs.Right && diff.X >= 0))
                                {
                                    if(Math.Abs(diff.Y) < 24f)
                                    {
                                        BeginFire();
                                    }
                                }
                            }
                        }

                        // Turn sprite
                        mTurnTicks += elapsedFrames;
                        if (mTurnTicks >= FRAMES_PER_TURN_KEYFRAME)
                        {
                            mTurnTicks -= FRAMES_PER_TURN_KEYFRAME;

                            // Index 6 is the left-facing end, the one set for a flipped map
                            // object. A target to the left therefore steps the index up one
                            // keyframe every 6 frames, and a full sweep of 6 steps takes 36
                            // frames.
                            if (diff.X < 0)
                            {
                                // Go Right
                                mCurrentTurnFrame = Math.Min(mCurrentTurnFrame + 1, NUM_TURN_KEYFRAMES - 1);
                            }
                            else if (diff.X > 0)
                            {
                                // Go Left
                                mCurrentTurnFrame = Math.Max(mCurrentTurnFrame - 1, 0);
                            }
                            mSprite.SetFrameIndex(mCurrentTurnFrame);
                        }

                        // Set facing direction
                        if (mCurrentTurnFrame <= (NUM_TURN_KEYFRAMES - 1) / 2)
                        {
                            mFacing = THFacingDirs.Right;
                        }
                        else
                        {
                            mFacing = THFacingDirs.Left;
                        }
                        break;
                    case THRoborbState.BEGIN_FIRE:
                        // Waits for a newly shown frame that carries the FIRE flag; only then does
                        // the beam start.
                        if (mSprite.IsNewFrame())
                        {
                            if (((THSprite)mSprite).GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            {
                                Fire();
                            }
                        }
                        break;
                    case THRoborbState.FIRE:
                        mFireTicks -= elapsedFrames;
                        if (mFireTicks <= 0)
                        {
                            mFireTicks = 0;
                            EndFire();
                        }
                        break;
                }

                // Update weapon
                bool isFiring = mFireTicks > 0;

                Vector2 muzzlePos;
                float muzzleAngle;
                mSprite.GetAttachmentPointAndAngle("Muzzle0", out muzzlePos, out muzzleAngle);
                mWeapon.Update(elapsedFrames, isFiring, this, muzzlePos, muzzlePos, Vector2.Zero, muzzleAngle, muzzleAngle, SpriteEffects.None);

                // Update shield
                if (mForceShieldEnabled)
                {
                    // Fades in or out over 15 frames; for example, starting from 1 with the shield
                    // down and 5 frames elapsed, alpha drops to 2/3.
                    mForceShieldAlpha += elapsedFrames / SHIELD_FADE_FRAMES;
                }
                else
                {
                    mForceShieldAlpha -= elapsedFrames / SHIELD_FADE_FRAMES;
                }
                // Clamping keeps alpha within 0 to 1 however many frames pass.
                mForceShieldAlpha = MathHelper.Clamp(mForceShieldAlpha, 0, 1);

                mForceShieldSprite.SetAlpha(mForceShieldAlpha);
                mForceShieldSprite.SetPosition(mPosition);
                mForceShieldSprite.Update(elapsedFrames);
            }
            base.UpdateInternal(frames);
        }

        //------------------------------------------------------------------------------
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);

            if(mForceShieldAlpha >= 0)
            {
                Effect shieldEffect = DalviLin.mGame.GetSpriteEffect();
                shieldEffect.CurrentTechnique = shieldEffect.Techniques["DefaultTechnique"];
                // Opens its own Immediate, additive batch for the glow, so no batch may be open on
                // spriteBatch at this point, as Begin on an open batch throws.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, shieldEffect, null);
                mForceShieldSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        }

        //------------------------------------------------------------------------------
        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            mWeapon.DrawFG(spriteBatch, camera);
        }
    }
}
