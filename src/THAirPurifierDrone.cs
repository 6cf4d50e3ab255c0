/*
 * Flying NPC that hovers over an enemy and shoots at it. It stays in IDLE until one of two things
 * happens: UpdateInternal sees the target enemy within aggro range and in line of sight from its
 * EyePos attachment, or TakeDamage records an attacker. Either one stores that centre in
 * mEnemyPosition and switches to ATTRACT. In ATTRACT it steers toward a point 40 units lower in Y
 * than that position, sweeping 16 units to each side, and moves through tile collision. It fires
 * on a frame countdown only while the enemy is seen in range. A PLATFORM hack makes it neutral,
 * idle and mountable.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;
namespace WelveRex
{
    [THFactory(typeof(THAirPurifierDrone))]
    internal class THAirPurifierDrone : THNPC
    {
        private const float MAX_SPEED = 2f;
        private const float ACCELERATION = 0.075f;
        private const float MIN_DISTANCE = 40f;
        private const float FIRING_RANGE = 128f;
        private const float FIRING_RATE = 30f;
        private const float STRAFE_RANGE = 16f;
        private const float STRAFE_RATE = 120f;
        private THWeapon mWeapon;
        private THAirPurifierDrone.THAirPurifierDroneState mState;
        /// <summary>
        /// Frames spent in ATTRACT. Only UpdateInternal changes it, by adding elapsed frames, and
        /// it sets the phase of the sideways sweep.
        /// </summary>
        private float mStrafeTicks;
        /// <summary>
        /// Becomes true only through a PLATFORM hack, and is what IsMountable reports.
        /// </summary>
        private bool mMountable;
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THAirPurifierDrone", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // Ignores the map object and flip flags, so every factory-made drone gets the Idle
            // animation, the AirPurifierDroneProj weapon, a 128 aggro range and a 30-frame firing
            // interval.
            return new THAirPurifierDrone(content, npcData, position, "Idle", "AirPurifierDroneProj", 128f, 30f);
        }


        /// <summary>
        /// Frames left before the next shot. It only counts down in ATTRACT, so starting at 30
        /// delays the first shot by 30 frames of pursuit.
        /// </summary>
        private float mROFCounter = 30f;
        private float mAggroRange = 128f;
        private float mFiringRate = 30f;
        /// <summary>
        /// Last known enemy centre; ATTRACT keeps flying toward it after sight is lost.
        /// </summary>
        private Vector2 mEnemyPosition = Vector2.Zero;

        public THAirPurifierDrone(
          ContentManager content,
          THNPCData npcData,
          Vector2 position,
          string idleAnim,
          string projName,
          float aggroRange,
          float firingRate)
          : base(content, npcData, position, (THMapObject)null)
        {
            this.mSprite.PlayAnimation(idleAnim, true);
            this.mPosition = position;
            this.mSprite.SetPosition(position);
            this.mState = THAirPurifierDrone.THAirPurifierDroneState.IDLE;
            this.mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(projName);
            this.mAggroRange = aggroRange;
            this.mFiringRate = firingRate;
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            this.mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(this.mWeapon.mWeaponData.mName);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // A hit by a known attacker makes it chase the attacker, even without sight of it.
            if (attacker != null)
            {
                this.mEnemyPosition = attacker.GetWorldCollisionBounds().GetCenter();
                this.mState = THAirPurifierDrone.THAirPurifierDroneState.ATTRACT;
            }
            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        protected override void ApplyStatusHack(THHackEffect hack)
        {
            base.ApplyStatusHack(hack);
            // Only PLATFORM hacks get past this check; they make the drone forget its attacker,
            // take ALL allegiance, return to IDLE and become mountable.
            if (hack.mData.mType != THHackEffectType.PLATFORM)
                return;
            this.mLastAttacker = (THCharacter)null;
            this.mAllegiance = THAllegiance.ALL;
            this.mState = THAirPurifierDrone.THAirPurifierDroneState.IDLE;
            this.mMountable = true;
        }

        internal override bool IsMountable()
        {
            return this.mMountable;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (this.mIsAlive && !this.mPaused)
            {
                if (this.mKnockback)
                {
                    // Knockback replaces the AI for this update, so the drone neither steers nor
                    // counts toward its next shot.
                    this.UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    DalviLinObject targetEnemy = this.GetTargetEnemy();
                    Vector2 toEnemy;
                    bool enemyVisible = false;
                    if (targetEnemy != null)
                    {
                        toEnemy = targetEnemy.GetWorldCollisionBounds().GetCenter() - this.mPosition;
                        // Sight needs both the straight-line distance within mAggroRange and a
                        // line-of-sight result from the EyePos attachment to the enemy's bounds.
                        if (toEnemy.Length() <= this.mAggroRange && THAIComponent.HasLineOfSight(this.mSprite.GetAttachmentPoint("EyePos"), this.mAggroRange, DalviLin.GetGameplay().GetCurrentTileMapGroup(), targetEnemy.GetWorldCollisionBounds()).HasValue)
                        {
                            this.mEnemyPosition = targetEnemy.GetWorldCollisionBounds().GetCenter();
                            this.mState = THAirPurifierDrone.THAirPurifierDroneState.ATTRACT;
                            enemyVisible = true;
                        }
                    }
                    // Recomputed from the stored position, so it still has a value when the enemy
                    // is no longer seen; the firing check also requires enemyVisible.
                    toEnemy = this.mEnemyPosition - this.mPosition;
                    switch (this.mState)
                    {
                        case THAirPurifierDrone.THAirPurifierDroneState.ATTRACT:
                            this.mStrafeTicks += elapsedFrames;
                            Vector2 point = this.mEnemyPosition;
                            point.Y -= 40f;
                            // Sweep phase: ticks mod 120 are mapped to 0..π and passed through
                            // sine, giving 0 at the ends and 1 mid-cycle. For example, 30 ticks
                            // gives 0.25, then π/4, then about 0.707, and Lerp(-16, 16, 0.707) is
                            // about +6.6. So X runs from -16 to +16 at 60 ticks and back every
                            // 120.
                            float strafe = this.mStrafeTicks % 120f;
                            strafe /= 120f;
                            strafe *= MathHelper.Pi;
                            strafe = (float)Math.Sin(strafe);
                            point.X += MathHelper.Lerp(-16f, 16f, strafe);
                            Vector2 velocity = point - this.mPosition;
                            THCollisionResults collisionResults;
                            if (velocity != Vector2.Zero)
                            {
                                Vector2 direction = velocity;
                                direction.Normalize();
                                // Adds 0.075 per frame toward the point and then caps the speed at
                                // 2, so from rest it needs about 27 frames in one direction to
                                // reach full speed.
                                Vector2 acceleration = direction * 0.075f * elapsedFrames;
                                this.mVelocity += acceleration;
                                float speed = MathHelper.Min(2f, this.mVelocity.Length());
                                if (speed != 0f)
                                {
                                    Vector2 velocityDirection = Vector2.Normalize(this.mVelocity);
                                    this.mVelocity = velocityDirection * speed;
                                }
                            }
                            else
                                this.mVelocity = Vector2.Zero;
                            // Position and velocity are taken from the collision results, so walls
                            // in the current tile map group can stop or redirect it.
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, this.GetLocalCollisionBounds().CreateBoundingRect(), this.mVelocity, elapsedFrames, false, true, out collisionResults);
                            this.mPosition = collisionResults.mNewPosition;
                            this.mVelocity = collisionResults.mNewVelocity;
                            this.mSprite.SetPosition(this.mPosition);
                            // While the counter is at or above zero no shot is tried. Once it
                            // drops below, it is held at zero, so the drone fires on the first
                            // later frame the enemy is visible in range.
                            this.mROFCounter -= elapsedFrames;
                            if ((double)this.mROFCounter >= 0.0)
                                break;
                            this.mROFCounter = 0.0f;
                            if (enemyVisible && (double)toEnemy.Length() <= (double)this.mAggroRange)
                            {
                                // Fires from Muzzle0 at a fixed angle of π/2 with the drone's
                                // current allegiance, then reloads the counter with mFiringRate.
                                this.mWeapon.Fire((THCharacter)this, this.mSprite, "Muzzle0", this.mAllegiance, 1.570796f);
                                this.mROFCounter = (float)this.mFiringRate;
                                break;
                            }
                            break;
                    }
                }
            }
            // The base update runs on every call, also while dead, paused or knocked back.
            base.UpdateInternal(elapsedFrames);
        }

        private enum THAirPurifierDroneState
        {
            IDLE,
            ATTRACT,
        }
    }
}
