/*
 * Drives a water-bound enemy through a six-state machine. It idles and patrols along the water,
 * and goes into aggro when a target at or above the surface comes within a box around it. In aggro
 * it steers to the spot from which its fixed-angle shot will land on the target, then rises,
 * fires, sinks and waits out the weapon cooldown before aiming again. mGeneralPosition holds the
 * position without bobbing: each update restores mPosition from it, applies the state logic, saves
 * the result back and adds a wave offset. Creation goes through the delegate that AddToFactory
 * registers with THNPCFactory.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

namespace WelveRex
{
    [THFactory(typeof(THSubmersibleDrone))]
    class THSubmersibleDrone : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// IDLE and PATROL wander, AGGRO steers toward a firing spot, and TOSURFACE, ATTACK and
        /// TOSUBMERGED form the rise, shoot and sink cycle that ends back in AGGRO.
        /// </summary>
        enum THSubmersibleDroneState
        {
            IDLE,
            PATROL,
            AGGRO,
            ATTACK,
            TOSUBMERGED,
            TOSURFACE,
        }

        #endregion

        /// <summary>
        /// Half-width and half-height of the box around the drone in which a target at or above the
        /// water surface triggers or renews aggro. A target 200 pixels to the side and 100 above is
        /// inside; one 230 pixels to the side is not.
        /// </summary>
        const float AGGRO_RANGE_X = 224.0f;
        const float AGGRO_RANGE_Y = 120.0f;

        /// <summary>
        /// Pixels moved per frame, used for patrol and aggro steering through mSpeed and directly
        /// for the vertical rise and sink.
        /// </summary>
        const float SPEED = 1.0f;
        /// <summary>
        /// Durations in frames: the idle pause, the longest patrol leg, and how long aggro lasts
        /// after the target was last seen in range.
        /// </summary>
        const float IDLE_FRAMES = 64.0f;
        const float PATROL_TICKS = 128.0f;
        const float AGGRO_TICKS = 120.0f;

        // the angle (in degrees) the weapon is fired from its muzzle
        const float FIRING_ANGLE = -55.0f;

        /// <summary>
        /// Frames the drone stays surfaced after firing before it starts to sink.
        /// </summary>
        const float ATTACK_TICKS = 60.0f;
        const float SUBMERGE_FRAMES = 32.0f;

        /// <summary>
        /// Overwritten to IDLE by the constructor.
        /// </summary>
        THSubmersibleDroneState mState = THSubmersibleDroneState.PATROL;

        float mSpeed = SPEED;

        /// <summary>
        /// The general position of the sub drone, used for computing movement
        /// before adding in the wave motion
        /// </summary>
        Vector2 mGeneralPosition;

        /// <summary>
        /// Wave parameters passed to ComputeWaveMotion for the vertical bob; WAVE_PER_BEAT_Y also
        /// spaces the beat offsets of drones spawned in the same room, so a count of 2 gives an
        /// offset of 1.0.
        /// </summary>
        const float WAVE_PER_BEAT_Y = 0.5f;
        const float WAVE_AMPLITUDE_Y = 4.0f;

        /// <summary>
        /// Frame count that drives the wave; it only advances while the drone is not stunned, so
        /// the bob pauses during knockback.
        /// </summary>
        float mElapsedFrames = 0;
        float mBeatOffset;

        /// <summary>
        /// Countdowns in frames for the current patrol leg and idle pause; each is clamped to zero
        /// when it runs out.
        /// </summary>
        float mPatrolFrames;
        float mIdleFrames;
        /// <summary>
        /// Frames of aggro left, refreshed to AGGRO_TICKS while the target is in range; at zero the
        /// drone can also be back stabbed.
        /// </summary>
        float mAggroTicks;
        /// <summary>
        /// Frames spent surfaced in ATTACK, counted up from zero.
        /// </summary>
        float mAttackTicks;
        /// <summary>
        /// Frames left before another shot may be fired, set from the weapon cooldown when the
        /// drone starts to sink.
        /// </summary>
        float mCoolDownTicks;

        // position of the water surface
        float mSurfaceY;
        // centre point at which the sub rests when it is submerged
        float mSubmergedY;

        // pixel distance from target enemy when attack should be fired
        float mAttackDistance;
        // the height return by the normal projectile firing arc
        float mFiringArcHeight;

        /// <summary>
        /// Projectile weapon whose speed, gravity and cooldown feed the aiming maths; it is fetched
        /// again on each room entry.
        /// </summary>
        THWeapon mWeapon;

        /// <summary>
        /// Registers Create under the type name so the NPC factory can build this enemy from map
        /// data.
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSubmersibleDrone", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            // The flip flags are not passed on; facing comes from the map object inside the
            // constructor.
            return new THSubmersibleDrone(content, npcData, position, mapObject);
        }

        /// <summary>
        /// Starts the drone idle at its spawn point, which is also its submerged resting height.
        /// The surface is taken as 16 pixels higher because Y grows downward, so rising or sinking
        /// at SPEED takes 16 frames. The constructor also caches the apex height of the projectile
        /// arc for aiming.
        /// </summary>
        public THSubmersibleDrone(ContentManager content, THNPCData npcData, Vector2 position,
            THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mState = THSubmersibleDroneState.IDLE;
            mSprite.PlayAnimation("Idle", true);
            mGeneralPosition = position;
            // offsets the rotation of the subs so they are not all synchronised with
            // each other
            mBeatOffset = mNPCsSpawnedInRoom * WAVE_PER_BEAT_Y;

            // A null map object, or one without a horizontal flip, leaves the drone facing left.
            if (mapObject != null && mapObject.mFlipH)
            {
                mFacing = THFacingDirs.Right;
            }
            else
            {
                // face left by default
                mFacing = THFacingDirs.Left;
            }

            mSubmergedY = position.Y;
            mSurfaceY = position.Y - 16.0f;
            mSprite.SetPosition(mPosition);

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SubmersibleDroneProj");
            // start by equating the arc height to the vertical velocity that results
            // in the specified arc height
            Vector2 fireVelocity = THUtil.GetVectorFromAngle(MathHelper.ToRadians(FIRING_ANGLE))
                * mWeapon.GetProjectileSpeed();
            // Apex height comes from v² / (2g), using the vertical part of the launch velocity.
            // For example, a vertical component of 3 pixels per frame and gravity 0.25 give 9 /
            // 0.5 = 18 pixels. Abs keeps the height positive whatever the sign of the upward
            // component.
            mFiringArcHeight = Math.Abs(-(fireVelocity.Y * fireVelocity.Y) 
                / (2f * mWeapon.mWeaponData.mGravity));
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // need to recreate the weapon projectile, in case it's hat was changed
            // in the last room, since the weapon factory is reset
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SubmersibleDroneProj");
        }

        /// <summary>
        /// Back stabs land only while no aggro time is left.
        /// </summary>
        internal override bool CanBeBackStabbedBy(THCharacter attacker)
        {
            return mAggroTicks <= 0;
        }

        /// <summary>
        /// Stops all motion and waits the given number of frames; when they run out, the IDLE case
        /// turns the drone around and starts a new patrol leg.
        /// </summary>
        void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("Idle",false);
            mState = THSubmersibleDroneState.IDLE;
            mIdleFrames = frames;
            mVelocity = Vector2.Zero;
        }

        /// <summary>
        /// Starts a patrol leg of up to PATROL_TICKS frames in the current facing; the PATROL case
        /// sets the horizontal speed every frame.
        /// </summary>
        void EnterPatrol()
        {
            mSprite.PlayAnimation("Idle", false);
            mPatrolFrames = PATROL_TICKS;
            mState = THSubmersibleDroneState.PATROL;
            mVelocity.Y = 0;
        }

        /// <summary>
        /// Does not touch mAggroTicks. If the target is out of range and no aggro time remains, the
        /// AGGRO case sends the drone back to IDLE on the next update.
        /// </summary>
        void EnterAggro()
        {
            mSprite.PlayAnimation("Idle", false);
            mState = THSubmersibleDroneState.AGGRO;
            mVelocity.Y = 0;
        }

        /// <summary>
        /// Plays the firing animation with Idle queued after it, fires once and freezes the drone;
        /// the ATTACK case then counts up to ATTACK_TICKS before sinking.
        /// </summary>
        void EnterAttack()
        {
            mSprite.PlayAnimation("Fire", true);
            mSprite.QueueAnimation("Idle", 0);
            mState = THSubmersibleDroneState.ATTACK;
            mAttackTicks = 0;
            if (mSprite.GetFacing() == THFacingDirs.Right)
            {
                mWeapon.Fire(this, "Muzzle0", GetAllegiance(), MathHelper.ToRadians(FIRING_ANGLE));
            }
            else
            {
                // Mirrors the firing angle about the vertical axis for a left-facing drone: -180 -
                // (-55) = -125 degrees.
                float fireAngle = -180.0f - FIRING_ANGLE;
                mWeapon.Fire(this, "Muzzle0", GetAllegiance(), MathHelper.ToRadians(fireAngle));
            }
            mVelocity = Vector2.Zero;
        }

        /// <summary>
        /// Starts the sink back to mSubmergedY; only horizontal motion is cleared here because the
        /// TOSUBMERGED case sets the vertical speed.
        /// </summary>
        void Submerge()
        {
            mSprite.PlayAnimation("Idle", false);
            mState = THSubmersibleDroneState.TOSUBMERGED;
            mPatrolFrames = PATROL_TICKS;
            mVelocity.X = 0;
        }

        /// <summary>
        /// Starts the rise and places a splash where the drone will break the water, at its current
        /// X and the surface Y.
        /// </summary>
        void Surface()
        {
            mState = THSubmersibleDroneState.TOSURFACE;
            mPatrolFrames = PATROL_TICKS;
            mVelocity.X = 0;
            // start the splash effect
            Vector2 splashPos = mPosition;
            splashPos.Y = mSurfaceY;
            DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                "WaterSplash02", splashPos, null, null, GetAllegiance());
        }

        /// <summary>
        /// Flips mFacing only; the sprite flip is refreshed from it at the end of each update.
        /// </summary>
        void TurnAround()
        {
            if (mFacing == THFacingDirs.Right)
            {
                mFacing = THFacingDirs.Left;
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }
        }

        public override THCollidable GetWorldCollisionBounds()
        {
            return base.GetWorldCollisionBounds();
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // A hit puts an idle or patrolling drone into aggro; surfacing and attacking carry on.
            if (mState == THSubmersibleDroneState.IDLE || mState == THSubmersibleDroneState.PATROL)
            {
                EnterAggro();
            }
            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        /// <summary>
        /// Runs one frame on the un-bobbed position. While stunned it only applies knockback, kept
        /// at or below the surface. Otherwise it ticks the aggro and cooldown timers, runs the
        /// current state, refreshes the sprite flip and adds the bob. In both cases the position is
        /// saved to mGeneralPosition before the base update.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive == false || mPaused == true)
            {
                return;
            }
            // reset position before start
            mPosition = mGeneralPosition;
            // Removes last frame's wave offset first, so the bobbing never builds up into real
            // movement.
            if (mDamageStunFrames > 0)
            {
                UpdateFlyingKnockback(elapsedFrames, false, false);
                // A smaller Y is higher, so this stops knockback from lifting the drone out of the
                // water.
                if(mPosition.Y < mSurfaceY)
                {
                    mPosition.Y = mSurfaceY;
                }
                mGeneralPosition = mPosition;
            }
            else
            {
                mElapsedFrames += elapsedFrames;
                THCharacter target = GetTargetEnemy();
                Vector2 targetPos;
                if (target != null)
                {
                    targetPos = target.GetPosition();
                }
                else
                {
                    // With no target the origin is used; the AGGRO case checks the target itself
                    // and drops back to IDLE.
                    targetPos = Vector2.Zero;
                }
                // Measured from the position at the start of the frame, before this frame's
                // movement.
                Vector2 targetDistance = targetPos - mPosition;

                // aggro period has elapsed?
                mAggroTicks -= elapsedFrames;
                if (mAggroTicks <= 0)
                {
                    mAggroTicks = 0.0f;
                }

                // sub has just fired, cant attack straight away
                mCoolDownTicks -= elapsedFrames;
                if (mCoolDownTicks <= 0)
                {
                    mCoolDownTicks = 0;
                }

                switch (mState)
                {
                    case THSubmersibleDroneState.IDLE:
                        {
                            // check if enemy is in aggro range - use surface because target
                            // platform could be below the surface
                            if (targetPos.Y <= mSurfaceY 
                                && Math.Abs(targetDistance.X) <= AGGRO_RANGE_X
                                && Math.Abs(targetDistance.Y) <= AGGRO_RANGE_Y)
                            {
                                EnterAggro();
                            }
                            // check if the idle has elapsed
                            mIdleFrames -= elapsedFrames;
                            // The idle countdown still runs after an aggro switch above, so if it
                            // expires on the same frame the patrol entry takes over instead.
                            if (mIdleFrames <= 0)
                            {
                                mIdleFrames = 0;
                                // Turning happens only here, after the pause, so a blocked patrol
                                // first stops for IDLE_FRAMES and then heads the other way.
                                TurnAround();
                                EnterPatrol();
                            }
                        }
                        break;
                    case THSubmersibleDroneState.PATROL:
                        {
                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = mSpeed;
                            }
                            else
                            {
                                mVelocity.X = -mSpeed;
                            }

                            // stop going anywhere - needs water below
                            Vector2 newPos = mPosition + mVelocity * elapsedFrames;
                            // The sprite is placed at the candidate position before the bounds are
                            // read, so the probe below is measured from where the drone would be.
                            mSprite.SetPosition(newPos);
                            RectangleF boundingBox = GetWorldCollisionBounds().CreateBoundingRect();
                            bool turnAround = false;

                            if(mFacing == THFacingDirs.Right)
                            {
                                // Probes a point 16 pixels plus one frame's travel beyond the
                                // leading edge, one pixel above the drone's centre height. If that
                                // point is neither passable nor a platform, the drone stops
                                // instead of moving.
                                if (DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                    .GetPointPassableOrPlatform(
                                    boundingBox.Right + 16 + mVelocity.X, 
                                    (mPosition.Y - 1)) == false)
                                {
                                    turnAround = true;
                                }
                            }
                            else if(mFacing == THFacingDirs.Left)
                            {
                                if (DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                    .GetPointPassableOrPlatform(
                                    boundingBox.Left - 16 + mVelocity.X, mPosition.Y - 1) == false)
                                {
                                    turnAround = true;
                                }
                            }
                            // A blocked drone keeps its old position and pauses; the turn comes
                            // when the pause ends.
                            if (turnAround)
                            {
                                EnterIdle(IDLE_FRAMES);
                            }
                            else
                            {
                                mPosition = newPos;
                            }

                            // check if the patrol has elapsed
                            mPatrolFrames -= elapsedFrames;
                            // A leg that runs its full PATROL_TICKS also ends in a pause and a
                            // turn.
                            if (mPatrolFrames <= 0)
                            {
                                mPatrolFrames = 0;
                                EnterIdle(IDLE_FRAMES);
                            }
                            // check if enemy is in aggro range - use surface because target
                            // platform could be below the surface
                            if (targetPos.Y <= mSurfaceY
                                && Math.Abs(targetDistance.X) <= AGGRO_RANGE_X
                                && Math.Abs(targetDistance.Y) <= AGGRO_RANGE_Y)
                            {
                                // Checked last, so a target in range wins over a blocked probe or
                                // an expired leg on the same frame.
                                EnterAggro();
                            }
                        }
                        break;
                    case THSubmersibleDroneState.AGGRO:
                        {
                            // check if enemy is in aggro range - extend aggro round
                            if (targetPos.Y <= mSurfaceY
                                && Math.Abs(targetDistance.X) <= AGGRO_RANGE_X
                                && Math.Abs(targetDistance.Y) <= AGGRO_RANGE_Y)
                            {
                                // Each frame the target stays in range pushes the deadline
                                // AGGRO_TICKS frames ahead, so the drone gives up only that long
                                // after last seeing it.
                                mAggroTicks = AGGRO_TICKS;
                            }
                            // do not go back to aggro round or there is no target enemy
                            if (mAggroTicks <= 0 || target == null || target.IsAlive() == false)
                            {
                                EnterIdle(IDLE_FRAMES);
                            }
                            else
                            {
                                // The muzzle offset is added to the surface height because the
                                // shot is always fired after surfacing; subtracting the arc height
                                // gives the Y of the arc's apex.
                                Vector2 muzzlePoint = mSprite.GetAttachmentOffset("Muzzle0");
                                float muzzleHeight = mSurfaceY + muzzlePoint.Y - mFiringArcHeight;
                                // A positive diff means the target is below the apex, which is the
                                // only case in which a falling shot can reach it.
                                float diff = target.GetPosition().Y - muzzleHeight;

                                // time to fall from the top of the firing arc
                                float timeToFiringArc = (float)Math.Sqrt((2f * mFiringArcHeight)
                                    / mWeapon.mWeaponData.mGravity);
                                // Flight time is the rise to the apex plus the fall from the apex
                                // to the target's height, each sqrt(2h / g). With an apex 18
                                // pixels up, gravity 0.25 and a target 32 below the apex, that is
                                // sqrt(144) = 12 plus sqrt(256) = 16, so 28 frames.
                                bool atHeightOfFiringArc;
                                float timeUpFiringArc = 0.0f;

                                if (diff >= 0)
                                {
                                    timeUpFiringArc = (float)Math.Sqrt((2f * diff)
                                    / mWeapon.mWeaponData.mGravity);
                                    atHeightOfFiringArc = true;
                                }
                                else
                                {
                                    // A target above the apex cannot be hit, so the drone keeps
                                    // steering but will not surface to fire.
                                    atHeightOfFiringArc = false;
                                }

                                float oppositeTravelTime = timeToFiringArc + timeUpFiringArc;
                                Vector2 launchVelocity = THUtil.GetVectorFromAngle(MathHelper.ToRadians(FIRING_ANGLE))
                                    * mWeapon.GetProjectileSpeed();
                                // Horizontal reach of the shot: with a horizontal speed of 2
                                // pixels per frame over 28 frames, that is 56 pixels.
                                mAttackDistance = launchVelocity.X * oppositeTravelTime;
                                Vector2 attackPos = mPosition;
                                // The firing spot is on the drone's own side of the target: a
                                // target to the left is shot from mAttackDistance to its right,
                                // and one to the right is shot from the same distance to its left.
                                if (targetDistance.X < 0)
                                {
                                    attackPos.X = targetPos.X + mAttackDistance;
                                }
                                else
                                {
                                    attackPos.X = targetPos.X - mAttackDistance;
                                }

                                // A one-pixel dead zone on either side keeps the drone from
                                // jittering around the firing spot.
                                if (attackPos.X < mPosition.X - 1)
                                {
                                    mFacing = THFacingDirs.Left;
                                    mVelocity.X = -mSpeed;
                                }
                                else if (attackPos.X > mPosition.X + 1)
                                {
                                    mFacing = THFacingDirs.Right;
                                    mVelocity.X = mSpeed;
                                }
                                else
                                {
                                    mVelocity.X = 0;
                                }

                                // stop moving anywhere - needs water
                                Vector2 newPos = mPosition + mVelocity * elapsedFrames;
                                mSprite.SetPosition(newPos);
                                RectangleF boundingBox = GetWorldCollisionBounds().CreateBoundingRect();
                                bool stayHere = false;

                                // Same wall probe as in PATROL, but a blocked drone just holds its
                                // position and keeps aiming instead of pausing.
                                if (mFacing == THFacingDirs.Right)
                                {
                                    if (DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                        .GetPointPassableOrPlatform(
                                        boundingBox.Right + 16 + mVelocity.X, 
                                        (mPosition.Y - 1)) == false)
                                    {
                                        stayHere = true;
                                    }
                                }
                                else if (mFacing == THFacingDirs.Left)
                                {
                                    if (DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                        .GetPointPassableOrPlatform(
                                        boundingBox.Left - 16 + mVelocity.X, 
                                        mPosition.Y - 1) == false)
                                    {
                                        stayHere = true;
                                    }
                                }
                                if (stayHere == false)
                                {
                                    mPosition = newPos;
                                }

                                // Surfaces to fire only when the target is reachable, the drone is
                                // within a pixel of the firing spot and the cooldown has run out.
                                if (atHeightOfFiringArc
                                    && THUtil.IsEqualFloat(mPosition.X, attackPos.X, 1)
                                    && mCoolDownTicks <= 0)
                                {
                                    // exact position above the firing arc the target falls.
                                    // fire!
                                    if (targetDistance.X < 0)
                                    {
                                        // Faces the target so that EnterAttack picks the matching
                                        // firing angle.
                                        mFacing = THFacingDirs.Left;
                                    }
                                    else
                                    {
                                        mFacing = THFacingDirs.Right;
                                    }
                                    Surface();
                                }
                            }
                        }
                        break;
                    case THSubmersibleDroneState.TOSURFACE:
                        {
                            // Rises SPEED pixels per frame; any overshoot is clamped to the
                            // surface and the shot is fired on arrival.
                            mVelocity.Y = -SPEED;
                            mPosition += mVelocity * elapsedFrames;
                            if (mPosition.Y <= mSurfaceY)
                            {
                                mPosition.Y = mSurfaceY;
                                // move to attack position and then enter attack
                                EnterAttack();
                            }
                        }
                        break;
                    case THSubmersibleDroneState.ATTACK:
                        {
                            mAttackTicks += elapsedFrames;
                            if (mAttackTicks >= ATTACK_TICKS)
                            {
                                Submerge();
                                // The cooldown starts when sinking begins, so it counts down
                                // during the descent and any repositioning afterwards.
                                mCoolDownTicks = mWeapon.GetCoolDown();
                            }
                        }
                        break;
                    case THSubmersibleDroneState.TOSUBMERGED:
                        {
                            // Sinks at SPEED to the resting height, then resumes aiming.
                            // mAggroTicks keeps counting down through the whole cycle, so a target
                            // lost in the meantime soon ends aggro.
                            mVelocity.Y = SPEED;
                            mPosition += mVelocity * elapsedFrames;
                            if (mPosition.Y >= mSubmergedY)
                            {
                                mPosition.Y = mSubmergedY;
                                // back to aggro
                                EnterAggro();
                            }
                        }
                        break;
                }
                // The BACKWARDS hack inverts the usual flip, so the sprite faces away from its
                // direction of travel.
                if (HasStatusHack(THHackEffectType.BACKWARDS))
                {
                    if (mFacing == THFacingDirs.Right)
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                }
                else
                {
                    if (mFacing == THFacingDirs.Left)
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                }
                // Saves the real position, then adds the bob computed from the accumulated frames
                // and this drone's beat offset; the next update removes it again at the top.
                mGeneralPosition = mPosition;
                mPosition = mGeneralPosition +
                    ComputeWaveMotion(mElapsedFrames, mBeatOffset, 0, WAVE_PER_BEAT_Y, 0, WAVE_AMPLITUDE_Y);
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
