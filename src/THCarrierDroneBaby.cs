/*
 * Drives a small flying enemy that hovers above its target, sways left and right, aims a separate
 * turret sprite at the target and fires a weapon on a cooldown. Its state starts at ATTRACT, drops
 * to IDLE when no target is found, and returns to ATTRACT when a target comes within AGGRO_RANGE
 * or when it takes damage. Each ATTRACT update moves the body first, then turns the turret with
 * UpdateTurret, then counts down the fire timer. Draw puts the turret at the body's pivot
 * attachment plus the direction UpdateTurret stored, and draws it after the body. On death it
 * tells its THCarrierDrone parent, if SetParent gave it one.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THCarrierDroneBaby))]
    class THCarrierDroneBaby : THNPC
    {
        #region Private Members

        /// <summary>
        /// Times are counted in frames, since every step is scaled by elapsedFrames; velocity gains
        /// ACCELERATION per frame and its length is capped at MAX_SPEED, so from rest it needs 20
        /// frames of steady pull in one direction to reach full speed.
        /// </summary>
        private const float MAX_SPEED = 1.5f;
        private const float ACCELERATION = 0.075f;
        /// <summary>
        /// TURRET_OFFSET is how far the turret sits from the pivot along its aim direction;
        /// TURRET_SPEED is the turret's turn rate in degrees per frame.
        /// </summary>
        private const float TURRET_OFFSET = 4.0f;
        private const float MIN_DISTANCE = 96.0f;
        private const float TURRET_SPEED = 5.0f;
        private const float FIRING_RANGE = 256.0f;
        /// <summary>
        /// Frames between shots; mFiringRate starts from this value.
        /// </summary>
        private const float FIRING_RATE = 120.0f;
        /// <summary>
        /// STRAFE_RANGE is the sideways swing each side of the target's X; STRAFE_RATE is the
        /// frames taken by one sweep from the left edge to the right edge and back.
        /// </summary>
        private const float STRAFE_RANGE = 48.0f;
        private const float STRAFE_RATE = 120.0f;
        private const float AGGRO_RANGE = 200.0f;

        private THCarrierDrone mParent = null;

        private THCarrierDroneBabyState mState = THCarrierDroneBabyState.ATTRACT;
        private THWeapon mWeapon = null;
        private THSprite mTurret = null;
        /// <summary>
        /// Unit aim direction from the last UpdateTurret call, reused by Draw to place the turret;
        /// it is zero until UpdateTurret first runs.
        /// </summary>
        private Vector2 mTurretVector;
        private int mPivotIndex = 0;
        private float mStrafeTicks = 0.0f;

        /// <summary>
        /// Starting the counter at the full rate makes the first shot wait FIRING_RATE frames.
        /// </summary>
        private float mROFCounter = FIRING_RATE;
        private float mFiringRate = FIRING_RATE;

        private enum THCarrierDroneBabyState
        {
            IDLE,
            ATTRACT
        }

        #endregion
        #region Static Methods

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THCarrierDroneBaby", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THCarrierDroneBaby(content, npcData, position);
        }

        #endregion
        #region Public Methods

        public THCarrierDroneBaby(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            // The turret is a second sprite built from the body's sprite data and texture, placed
            // at the "Pivot0" attachment and aimed along the facing direction until UpdateTurret
            // takes over.
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mSprite.SetPosition(position);

            mState = THCarrierDroneBabyState.ATTRACT;
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("CarrierDroneBabyProj");
            mFiringRate = FIRING_RATE;
            mPivotIndex = mSprite.GetAttachmentIndex("Pivot0");

            mTurret = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
            mTurret.PlayAnimation("Turret", true);

            Vector2 pivot = mSprite.GetAttachmentPoint(mPivotIndex);
            float angle = THUtil.GetAngleFromAimingAndFacing(THAimingDirs.DH, mFacing);
            mTurret.SetAngle(angle);

            Vector2 offset = THUtil.GetVectorFromAngle(angle);
            // Same placement rule as UpdateTurret: pivot plus TURRET_OFFSET along the aim angle.
            Vector2 turretPos = (pivot + offset * TURRET_OFFSET);
            mTurret.SetPosition(turretPos);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // Asks the weapon factory again for a weapon with the name of the one already held.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
        }

        internal void SetParent(THCarrierDrone parent)
        {
            mParent = parent;
        }

        internal override float GetEyeAngle()
        {
            return THUtil.GetAngleFromAimingAndFacing(THAimingDirs.DH, mFacing);
        }

        public override THDamageResult TakeDamage(
            THWeapon weapon,
            THCharacter attacker,
            ref THCollisionResults collisionResults)
        {
            // Any hit makes it chase, even from IDLE with no target in aggro range.
            mState = THCarrierDroneBabyState.ATTRACT;

            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        public override void BeginDeath()
        {
            base.BeginDeath();

            // Tells the parent after the base death logic has run.
            if (mParent != null)
            {
                mParent.OnBabyDeath(this);
            }
        }
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                DalviLinObject target = GetTargetEnemy();
                // While damage-stunned it only drifts with knockback: no steering, turret turning
                // or firing.
                if (mDamageStunFrames > 0)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    switch (mState)
                    {
                        case THCarrierDroneBabyState.IDLE:
                            if (target != null)
                            {
                                Vector2 enemyPosition = target.GetPosition();
                                Vector2 enemyVector = enemyPosition - mPosition;
                                // IDLE only checks distance; it does not move or aim.
                                if (enemyVector.Length() < AGGRO_RANGE)
                                {
                                    mState = THCarrierDroneBabyState.ATTRACT;
                                }
                            }
                            break;
                        case THCarrierDroneBabyState.ATTRACT:
                            {
                                if (target == null)
                                {
                                    mState = THCarrierDroneBabyState.IDLE;
                                }
                                else
                                {
                                    Vector2 enemyPosition = target.GetPosition();
                                    Vector2 enemyVector = enemyPosition - mPosition;

                                    // Strafe back and forth above the enemy as the target for our position
                                    mStrafeTicks += elapsedFrames;
                                    // A sine over half a turn gives 0 to 1 and back to 0 in each
                                    // STRAFE_RATE window; at 60 frames it is sin(pi/2) = 1, so the
                                    // Lerp below gives +48, while at 0 or 120 frames it gives -48.
                                    float ticks = mStrafeTicks % STRAFE_RATE;
                                    ticks /= STRAFE_RATE;
                                    ticks *= MathHelper.Pi;
                                    ticks = (float)(Math.Sin(ticks));

                                    Vector2 strafeTarget = enemyPosition;
                                    // The hover point is MIN_DISTANCE up from the target, with its
                                    // X swaying by the strafe value.
                                    strafeTarget.Y -= MIN_DISTANCE;
                                    strafeTarget.X += MathHelper.Lerp(-STRAFE_RANGE, STRAFE_RANGE, ticks);

                                    Vector2 vTargetVelocity = strafeTarget - mPosition;

                                    if (vTargetVelocity != Vector2.Zero)
                                    {
                                        // Apply our normalized velocity because we dont want to go as fast diagonally.
                                        Vector2 normalized = vTargetVelocity;
                                        normalized.Normalize();
                                        // Steering adds a fixed step toward the hover point rather
                                        // than setting the velocity, so the drone curves and
                                        // overshoots a little before settling.
                                        Vector2 acceleration = normalized * ACCELERATION * elapsedFrames;
                                        mVelocity += acceleration;

                                        // Take the velocity, and make sure it is <= MAX_SPEED.

                                        float speed = MathHelper.Min(MAX_SPEED, mVelocity.Length());
                                        // A zero velocity is not normalized, which keeps the speed
                                        // cap from running on a zero-length vector.
                                        if (speed != 0)
                                        {
                                            Vector2 dir = Vector2.Normalize(mVelocity);

                                            mVelocity = dir * speed;
                                        }
                                    }
                                    else
                                    {
                                        // Exactly on the hover point it stops dead.
                                        mVelocity = Vector2.Zero;
                                    }

                                    THCollisionResults results;
                                    // The move runs through tile collision, and the resolved
                                    // position and velocity replace the drone's own.
                                    THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, true, out results);
                                    mPosition = results.mNewPosition;
                                    mVelocity = results.mNewVelocity;
                                    mSprite.SetPosition(mPosition);

                                    UpdateTurret(enemyPosition, elapsedFrames);

                                    // Fire the weapon if we're close enough.
                                    mROFCounter -= elapsedFrames;
                                    // When the counter runs out it waits at zero; it is reset to
                                    // mFiringRate only after a shot, so a target that moves into
                                    // FIRING_RANGE is fired at on the next frame.
                                    if (mROFCounter < 0.0f)
                                    {
                                        mROFCounter = 0.0f;

                                        if (enemyVector.Length() <= FIRING_RANGE)
                                        {
                                            // The shot comes from the turret's "Muzzle0"
                                            // attachment at the turret's current angle, not the
                                            // exact direction to the target.
                                            mWeapon.Fire(this, mTurret, "Muzzle0", GetAllegiance(), mTurret.GetAngle());
                                            mROFCounter = mFiringRate;
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }

            // Facing and the base update run every frame, even when dead or paused.
            mSprite.SetFacing(mFacing);

            base.UpdateInternal(elapsedFrames);
        }


        /// <summary>
        /// Turns the turret toward the target from the body's pivot, at most TURRET_SPEED degrees
        /// per frame. It also sets facing from which side the target is on, flips the turret sprite
        /// to match, and clamps the wanted angle to the half on that side.
        /// </summary>
        internal void UpdateTurret(Vector2 enemyPosition, float elapsedFrames)
        {
            Vector2 pivotPosition = ((THSprite)mSprite).GetAttachmentPoint(mPivotIndex);

            Vector2 pivotToEnemy = Vector2.Normalize(enemyPosition - pivotPosition);

            float desiredAngle = THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(pivotToEnemy));
            if (pivotToEnemy.X < 0)
            {
                mFacing = THFacingDirs.Left;
                mTurret.SetFlip(SpriteEffects.FlipVertically);
                // A target on the left gives 90 to 180 degrees and a flipped turret; on the right
                // it gives 0 to 90.
                desiredAngle = MathHelper.Clamp(desiredAngle, 90, 180);
            }
            else
            {
                mFacing = THFacingDirs.Right;
                mTurret.SetFlip(SpriteEffects.None);
                desiredAngle = MathHelper.Clamp(desiredAngle, 0, 90);
            }

            float currentAngle = THUtil.RadiansToDegrees(mTurret.GetAngle());
            // Within 5.5 degrees it snaps to the target angle. A fixed 5-degree step would
            // otherwise keep overshooting and jitter around the aim.
            if (!THUtil.IsEqualFloat(currentAngle, desiredAngle, TURRET_SPEED * 1.1f))
            {
                if (currentAngle < desiredAngle)
                {
                    currentAngle += elapsedFrames * TURRET_SPEED;
                }
                else
                {
                    currentAngle -= elapsedFrames * TURRET_SPEED;
                }
            }
            else
            {
                currentAngle = desiredAngle;
            }

            currentAngle = THUtil.DegreesToRadians(currentAngle);

            // The SEIZE status hack overrides the aim and locks the turret at 90 degrees.
            if (HasStatusHack(THHackEffectType.SEIZE))
            {
                currentAngle = MathHelper.ToRadians(90);
            }

            mTurretVector = THUtil.GetVectorFromAngle(currentAngle);
            Vector2 turretPos = (pivotPosition + mTurretVector * TURRET_OFFSET);
            mTurret.SetPosition(turretPos);
            mTurret.SetAngle(currentAngle);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);

            // Re-places the turret because the body's pivot may have moved since the last update.
            Vector2 turretPos = (((THSprite)mSprite).GetAttachmentPoint(mPivotIndex) + mTurretVector * TURRET_OFFSET);
            mTurret.SetPosition(turretPos);

            spriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.NonPremultiplied,
                SamplerState.PointWrap,
                DepthStencilState.None,
                RasterizerState.CullNone,
                effect);

            // The turret is drawn once for each pass of the effect's current technique.
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                mTurret.Draw(spriteBatch);
                pass.Apply();
            }

            spriteBatch.End();
        }

        #endregion

    }
}
