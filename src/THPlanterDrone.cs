/*
 * Drives a ground walker that paces along platforms, turning back at walls and ledges, and speeds
 * up when it sees or is hit by an enemy. Each update checks sight of the target enemy, refreshes
 * or runs down an aggro timer, and sets horizontal velocity from facing and mSpeed. It then runs
 * one of three states: WALK snaps to terrain, resolves tile collision and goes idle at a wall or
 * gap ahead; IDLE waits, then walks the other way; FALL applies gravity until landing. mSpeed is
 * shared by aggro, haste and walking and also sets the animation rate, while a looping sound
 * follows the walk state and the room lifecycle.
 */
using Microsoft.Xna.Framework;
using System;

namespace WelveRex
{
    [THFactory(typeof(THPlanterDrone))]
    internal class THPlanterDrone : THNPC
    {
        private enum THPlanterDroneState
        {
            WALK,
            IDLE,
            FALL
        }

        private THPlanterDrone.THPlanterDroneState mState;

        protected THWeapon mWeapon;

        private const float VISION_RANGE = 128f;

        private const float WALK_SPEED = 1f;

        private const float AGGRO_SPEED = 1.5f;

        private const float HASTE_SPEED = 2f;

        private const float IDLE_FRAMES = 64f;

        private const float AGGRO_FRAMES = 360f;

        private const float TURN_FRAMES = 50f;

        /// <summary>
        /// Frames of aggro left. It is set to 360 on entering aggro and on each update the enemy is
        /// seen, and it counts down only while aggro.
        /// </summary>
        private float mAggroticks;

        /// <summary>
        /// Idle time accumulated across IDLE spells. It is reset only when the timer wakes the
        /// drone, not when a sighting wakes it.
        /// </summary>
        private float mIdleFrames;

        /// <summary>
        /// Cooldown between turns toward the enemy. It counts down by 1 per walking update
        /// regardless of elapsedFrames, so a turn happens at most once every 50 walking updates.
        /// </summary>
        private float mTurnFrames;

        private bool mIsAggro;

        /// <summary>
        /// Hurt-bounds centre of the enemy when last seen; WALK turns toward its X.
        /// </summary>
        private Vector2 mLastKnownEnemyPosition;

        private THSoundEffect mSoundLoop;

        private THWeapon mBlockBreaker;

        /// <summary>
        /// Horizontal walk speed in units per frame, and the divisor for the sprite time stretch: 1
        /// normally, at least 1.5 in aggro, at least 2 under haste.
        /// </summary>
        private float mSpeed = 1f;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THPlanterDrone", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THPlanterDrone(content, npcData, position, mapObject);
        }

        public THPlanterDrone(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            this.mSprite.PlayAnimation("Idle", true);
            this.mFacing = THFacingDirs.Right;
            this.mVelocity.X = 1f;
            // The loop sound is created here and then paused by EnterIdle below, so it starts
            // silent; walking resumes it.
            this.mSoundLoop = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("BayDoorOpenLoop", 1);
            this.mSoundLoop.SetPitch(1.75f);
            this.mSoundLoop.SetVolume(0.75f);
            // The block-breaking weapon is kept in mWeapon and used only by WALK while haste is
            // active.
            this.mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("PlanterDroneBlockBreaker");
            this.mSprite.SetPosition(position);
            this.EnterIdle();
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // On entering a room, the loop starts only if the drone is idle. Exiting the room
            // pauses it, and deactivation or death disposes of it.
            if (this.mState == THPlanterDrone.THPlanterDroneState.IDLE)
            {
                this.mSoundLoop.Play(this.mPosition);
            }
        }

        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);
            this.mSoundLoop.Pause();
        }

        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            this.mSoundLoop.Dispose();
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            this.mSoundLoop.Stop();
            this.mSoundLoop.Dispose();
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult tHDamageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Any hit result other than NONE puts the drone in aggro, which also resets the aggro
            // timer to 360 frames.
            if (tHDamageResult != THDamageResult.NONE)
            {
                this.EnterAggro();
            }
            return tHDamageResult;
        }

        /// <summary>
        /// Raises speed to at least 1.5 without lowering a haste speed of 2, and matches the
        /// animation to it: time stretch 1/1.5 ≈ 0.67 in aggro, 0.5 under haste.
        /// </summary>
        private void EnterAggro()
        {
            this.mIsAggro = true;
            this.mAggroticks = 360f;
            this.mSpeed = Math.Max(this.mSpeed, 1.5f);
            this.mSprite.SetTimeStretch(1f / this.mSpeed);
            this.PlayAdditionalSound("EnterAggro", this.mPosition, 1f);
        }

        /// <summary>
        /// Falls back to haste speed 2 if the haste status is still applied, otherwise to walking
        /// speed 1, so leaving aggro does not cancel haste.
        /// </summary>
        private void ExitAggro()
        {
            this.mIsAggro = false;
            if (this.HasStatusHack(THHackEffectType.HASTE))
            {
                this.mSpeed = 2f;
            }
            else
            {
                this.mSpeed = 1f;
            }
            this.mSprite.SetTimeStretch(1f / this.mSpeed);
        }

        protected override void ApplyStatusHack(THHackEffect hack)
        {
            base.ApplyStatusHack(hack);
            // Haste lifts speed to at least 2; e.g. an aggro drone at 1.5 goes to 2, and its
            // animation stretch drops to 0.5.
            if (hack.mData.mType == THHackEffectType.HASTE)
            {
                this.mSpeed = Math.Max(this.mSpeed, 2f);
                this.mSprite.SetTimeStretch(1f / this.mSpeed);
            }
        }

        /// <summary>
        /// Walking unpauses the sprite and restarts the loop sound at the drone's position.
        /// </summary>
        private void EnterWalk()
        {
            this.mSprite.SetPaused(false);
            this.mState = THPlanterDrone.THPlanterDroneState.WALK;
            this.mSoundLoop.Play(this.mPosition);
            this.mSoundLoop.Resume();
        }

        private void EnterIdle()
        {
            this.mSprite.SetPaused(true);
            this.mState = THPlanterDrone.THPlanterDroneState.IDLE;
            this.mSoundLoop.Pause();
        }

        /// <summary>
        /// Vertical speed restarts at zero so gravity in FALL builds up from rest.
        /// </summary>
        private void EnterFall()
        {
            this.mVelocity.Y = 0f;
            this.mState = THPlanterDrone.THPlanterDroneState.FALL;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (this.mIsAlive && !this.mPaused)
            {
                if (this.mKnockback)
                {
                    this.UpdateWalkingKnockback(elapsedFrames, false);
                }
                else
                {
                    bool flag = false;
                    // Line of sight is traced from the collision centre, but the 128-unit range
                    // below is measured from mPosition.
                    Vector2 center = this.GetWorldCollisionBounds().mCenter;
                    THCharacter targetEnemy = this.GetTargetEnemy();
                    THCollidable tHCollidable = default(THCollidable);
                    Vector2 vector = Vector2.Zero;
                    Vector2 vector2 = Vector2.Zero;
                    if (targetEnemy != null)
                    {
                        tHCollidable = targetEnemy.GetWorldHurtBounds();
                        vector = tHCollidable.mCenter;
                        vector2 = vector - this.mPosition;
                        // Seeing the enemy needs both range ≤ 128 and line of sight (a non-null
                        // result). A sighting records the enemy's position and refreshes the aggro
                        // timer.
                        if (vector2.Length() <= 128f && THAIComponent.HasLineOfSight(center, 128f, DalviLin.GetGameplay().GetCurrentTileMapGroup(), tHCollidable) != null)
                        {
                            flag = true;
                            this.mLastKnownEnemyPosition = vector;
                            this.mAggroticks = 360f;
                        }
                    }
                    // Only a fresh sighting starts aggro. Once aggro, the timer runs down by
                    // elapsedFrames, e.g. 360 updates at 1 frame each without another sighting.
                    if (!this.mIsAggro)
                    {
                        if (flag)
                        {
                            this.EnterAggro();
                        }
                    }
                    else
                    {
                        this.mAggroticks -= elapsedFrames;
                        if (this.mAggroticks <= 0f)
                        {
                            this.ExitAggro();
                        }
                    }
                    // Horizontal velocity is rebuilt from facing and mSpeed on every update before
                    // the state logic, so a speed or facing change takes effect on the next move.
                    if (this.mFacing == THFacingDirs.Right)
                    {
                        this.mVelocity.X = this.mSpeed;
                    }
                    else
                    {
                        this.mVelocity.X = -this.mSpeed;
                    }
                    switch (this.mState)
                    {
                        case THPlanterDrone.THPlanterDroneState.WALK:
                            {
                                this.mSoundLoop.SetPosition(this.mPosition);
                                bool flag2 = false;
                                // Under haste, the drone breaks tiles in its hit bounds scaled to
                                // 1.5× extents, and it skips turning toward the enemy.
                                if (this.HasStatusHack(THHackEffectType.HASTE))
                                {
                                    flag2 = true;
                                    THCollidable worldHitBounds = this.GetWorldHitBounds();
                                    Vector2 extents = worldHitBounds.GetExtents();
                                    worldHitBounds.SetExtents(extents * 1.5f);
                                    this.mWeapon.DamageTilesInBounds(worldHitBounds);
                                }
                                RectangleF rect = this.GetLocalCollisionBounds().CreateBoundingRect();
                                int num;
                                // ElevateToTerrain adjusts mPosition by reference and reports
                                // whether the drone has footing. That result is also passed into
                                // ComputeCollision.
                                bool flag3 = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref this.mPosition, rect, true, true, out num, null);
                                THCollisionResults tHCollisionResults;
                                bool flag4 = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, rect, this.mVelocity, elapsedFrames, flag3, false, out tHCollisionResults);
                                // Without footing, the drone switches to FALL before the collision
                                // result is applied, so on this update it keeps only the elevated
                                // position.
                                if (!flag3)
                                {
                                    this.EnterFall();
                                    break;
                                }
                                this.mPosition = tHCollisionResults.mNewPosition;
                                this.mVelocity = tHCollisionResults.mNewVelocity;
                                if (!flag2)
                                {
                                    // The turn cooldown falls by one each update. When it reaches
                                    // zero with the enemy in sight, the drone faces the last known
                                    // enemy X and rearms the cooldown to 50.
                                    this.mTurnFrames = Math.Max(this.mTurnFrames - 1f, 0f);
                                    if (flag && this.mTurnFrames <= 0f)
                                    {
                                        if (this.mLastKnownEnemyPosition.X < this.mPosition.X)
                                        {
                                            this.mFacing = THFacingDirs.Left;
                                            this.mTurnFrames = 50f;
                                        }
                                        else
                                        {
                                            this.mFacing = THFacingDirs.Right;
                                            this.mTurnFrames = 50f;
                                        }
                                    }
                                }
                                // Uses the world bounds after the move to test the leading edge.
                                rect = this.GetWorldCollisionBounds().CreateBoundingRect();
                                if (this.mFacing == THFacingDirs.Right)
                                {
                                    rect.GetBottomRight();
                                    // Stops at a wall hit on the facing side, or at a gap just
                                    // below the front edge (one unit under mPosition.Y), which
                                    // keeps the walker on its platform.
                                    if ((flag4 && (tHCollisionResults.mCollisionDirs & THCollisionDirs.Right) != THCollisionDirs.None) || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(rect.Right, this.mPosition.Y + 1f))
                                    {
                                        this.EnterIdle();
                                    }
                                }
                                else if (this.mFacing == THFacingDirs.Left)
                                {
                                    rect.GetBottomLeft();
                                    if ((flag4 && (tHCollisionResults.mCollisionDirs & THCollisionDirs.Left) != THCollisionDirs.None) || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(rect.Left, this.mPosition.Y + 1f))
                                    {
                                        this.EnterIdle();
                                    }
                                }
                                break;
                            }
                        case THPlanterDrone.THPlanterDroneState.IDLE:
                            // A sighting wakes the drone at once in its current facing. Otherwise,
                            // after 64 frames of idle it walks and reverses, so an unprovoked
                            // drone paces back and forth.
                            if (flag)
                            {
                                this.EnterWalk();
                            }
                            else
                            {
                                this.mIdleFrames += elapsedFrames;
                                if (this.mIdleFrames >= 64f)
                                {
                                    this.mIdleFrames = 0f;
                                    // EnterWalk runs before the flip; the new facing drives
                                    // velocity from the next update.
                                    this.EnterWalk();
                                    if (this.mFacing == THFacingDirs.Right)
                                    {
                                        this.mFacing = THFacingDirs.Left;
                                    }
                                    else
                                    {
                                        this.mFacing = THFacingDirs.Right;
                                    }
                                }
                            }
                            break;
                        case THPlanterDrone.THPlanterDroneState.FALL:
                            {
                                // Gravity is 0.75 per frame, capped at 5; from rest it reaches the
                                // cap on the seventh frame (0.75 × 7 = 5.25). Horizontal motion is
                                // cancelled while falling.
                                this.mVelocity.Y += 0.75f * elapsedFrames;
                                if (this.mVelocity.Y > 5f)
                                {
                                    this.mVelocity.Y = 5f;
                                }
                                this.mVelocity.X = 0f;
                                RectangleF rect2 = this.GetLocalCollisionBounds().CreateBoundingRect();
                                THCollisionResults tHCollisionResults;
                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, rect2, this.mVelocity, elapsedFrames, false, out tHCollisionResults);
                                this.mPosition = tHCollisionResults.mNewPosition;
                                this.mVelocity = tHCollisionResults.mNewVelocity;
                                // Landing on anything below returns to IDLE, from which the idle
                                // timer or a sighting restarts walking.
                                if ((tHCollisionResults.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None)
                                {
                                    this.EnterIdle();
                                }
                                break;
                            }
                    }
                    // Facing is applied to the sprite every update, covering turns made in WALK or
                    // IDLE.
                    this.mSprite.SetFacing(this.mFacing);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
