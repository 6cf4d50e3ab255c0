/*
 * An enemy that drives back and forth along the ground, either surfaced or burrowed under snow,
 * and switches between the two to ambush a target. UpdateInternal runs a state machine: IDLE waits
 * and then turns around, DRIVE moves and probes for walls and edges, and TOSURFACE/TOSUBMERGED
 * keep moving while the transition animation plays, then return to DRIVE. Apart from the
 * constructor, Submerge and Surface are the only methods that change mSubmerged, and they also set
 * the volume and start the snow effects. They are reached from damage, hacks and the aggro logic
 * in DRIVE, gated by GetRunWayLength so a transition starts only with clear ground ahead. A
 * looping sound follows the drone, played on room entry and disposed on deactivation or death.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    [THFactory(typeof(THIceDrone))]
    class THIceDrone : THNPC
    {
        #region Type Declarations

        enum THIceDroneState
        {
            IDLE,
            TOSUBMERGED,
            TOSURFACE,
            DRIVE,
        }

        #endregion

        #region Factory

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THIceDrone", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THIceDrone(content, npcData, position, mapObject);
        }

        #endregion

        /// <summary>
        /// Aggro is checked on separate x and y distances to the target: within 192 across and 8
        /// vertically, so the target must be at nearly the same height.
        /// </summary>
        const float AGGRO_RANGE_X = 192.0f;
        const float AGGRO_RANGE_Y = 8.0f;
        /// <summary>
        /// A submerged, aggro drone surfaces once the target is within 96 across and within
        /// AGGRO_RANGE_Y vertically.
        /// </summary>
        const float ATTACK_RANGE_X = 96.0f;
        const float ATTACK_RANGE_Y = 8.0f;
        /// <summary>
        /// A surfaced aggro drone dives again when the target is more than 100 across. A target
        /// between 96 and 100 away therefore neither surfaces nor submerges it.
        /// </summary>
        const float RETREAT_RANGE_X = 100.0f;
        /// <summary>
        /// Speeds in units per frame; mSpeed switches to CHARGE_SPEED while aggro.
        /// </summary>
        const float DRIVE_SPEED = 1.0f;
        const float CHARGE_SPEED = 1.5f;

        const float IDLE_FRAMES = 64.0f;
        /// <summary>
        /// Frames of driving before an unaggroed drone stops to idle and turn around.
        /// </summary>
        const float PATROL_TICKS = 256.0f;
        /// <summary>
        /// Aggro lasts this many frames after the last sighting, and it counts down only while
        /// submerged.
        /// </summary>
        const float AGGRO_TICKS = 120.0f;

        /// <summary>
        /// A snow trail effect is emitted every 12 frames while driving submerged.
        /// </summary>
        const float TRAIL_PERIOD = 12.0f;
        const float SURFACE_VOLUME = 0.4f;
        const float SUBMERGED_VOLUME = 0.15f;

        /// <summary>
        /// Frames used to size the runway a transition needs, multiplied by the current speed. For
        /// example, 32 × 1.0 = 32 units when driving or 32 × 1.5 = 48 when charging.
        /// </summary>
        const float SUBMERGE_FRAMES = 32.0f;

        THIceDroneState mState = THIceDroneState.DRIVE;
        float mSpeed = DRIVE_SPEED;
        float mTrailFrames = TRAIL_PERIOD;
        float mPatrolFrames = 0.0f;
        float mIdleFrames = 0.0f;

        bool mSubmerged = false;

        /// <summary>
        /// Set by seeing the target while submerged. An aggro drone charges faster, turns at walls
        /// instead of idling, ignores patrol expiry and cannot be backstabbed.
        /// </summary>
        bool mAggro = false;
        float mAggroTicks = 0.0f;

        THSoundEffect mSoundLoop;
        /// <summary>
        /// Set by a SUBMERGE or SURFACE hack. Afterwards DRIVE no longer surfaces or submerges on
        /// its own; nothing in this class clears it.
        /// </summary>
        bool mLockedInSubmergedOrSurfaceState = false;

        Vector4 mDebrisTint;

        public THIceDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) :
            base(content, npcData, position)
        {
            // The drone starts IDLE with zero idle frames, so the first update ends idling at once
            // and calls TurnAround. A drone placed with mFlipH therefore drives right, and one
            // without it drives left.
            mState = THIceDroneState.IDLE;
            mSprite.PlayAnimation("DriveSubmerged", true);
            mSubmerged = true;
            // Scales the pulse colour down by 255 for the tint given to every snow effect. For
            // example, a channel of 255 becomes 1.0 and 51 becomes 0.2.
            mDebrisTint = (npcData.mPulseColor / 255.0f);

            if ((mapObject != null) && (mapObject.mFlipH == true))
            {
                mFacing = THFacingDirs.Left;
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            // The loop starts at the submerged volume because the drone starts submerged. It is
            // played in OnRoomEnter, not here.
            mSoundLoop = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("BayDoorOpenLoop", 1);
            mSoundLoop.SetPitch(1.5f);
            mSoundLoop.SetVolume(SUBMERGED_VOLUME);
            mSprite.SetPosition(mPosition);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            
            mSoundLoop.Play(mPosition);
            // Caches the three effects that Submerge, Surface and the submerged trail start later.
            DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("SnowBurrowTrail");
            DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("SubmergeSnowBurst");
            DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("SurfaceSnowBurst");
        }

        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);

            // Paused rather than stopped, so the loop can resume when the room is entered again.
            mSoundLoop.Pause();
        }

        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();

            mSoundLoop.Dispose();
        }

        public override void BeginDeath()
        {
            base.BeginDeath();

            mSoundLoop.Stop();
            mSoundLoop.Dispose();
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

            // Runway needed for a dive: 32 frames at the current speed, such as 48 units while
            // charging.
            float submergeTime = SUBMERGE_FRAMES * mSpeed;

            // A surfaced drone that is wounded dives only when the runway is at least that long,
            // that is, when it has room ahead.
            if ((result == THDamageResult.WOUNDED) && (mSubmerged == false) && (GetRunWayLength() >= submergeTime))
            {
                Submerge();
            }

            return result;
        }

        internal override bool CanBeBackStabbedBy(THCharacter attacker)
        {
            // A drone can be backstabbed only while it has not noticed a target.
            return (mAggro == false);
        }

        /// <summary>
        /// Moves the facing edge of the collision rectangle forward one tile at a time until the
        /// probe finds a wall (solid just above mPosition.Y) or an edge (passable or platform just
        /// below), and returns the distance cleared. With a tile width of 16 and a right edge at
        /// 70, the steps are 10, 26, 42 and so on. If the probes at 70 and 86 pass and the one at
        /// 102 fails, the result is 26. A wall or edge at the starting edge gives 0.
        /// </summary>
        private float GetRunWayLength()
        {
            RectangleF tileMapRect = GetWorldCollisionBounds().CreateBoundingRect();

            bool foundWall = false;

            Vector2 position = mPosition;

            float runwayLength = 0.0f;
            float partialCheck = 0.0f;

            if (mFacing == THFacingDirs.Right)
            {
                // Distance from the right edge to the next tile boundary. When the edge sits
                // exactly on a boundary, this is a full tile.
                partialCheck = THConstants.TILE_WIDTH - (tileMapRect.Right % THConstants.TILE_WIDTH);
            }
            else
            {
                // Distance back to the tile boundary on the left, which is 0 when the edge sits on
                // a boundary.
                partialCheck = tileMapRect.Left % THConstants.TILE_WIDTH;
            }

            while (foundWall == false)
            {
                if (mFacing == THFacingDirs.Right)
                {
                    if ((DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(tileMapRect.Right, (position.Y - 1.0f)) == false) ||
                        (DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(tileMapRect.Right, (position.Y + 1.0f)) == true))
                    {
                        foundWall = true;
                    }
                    else
                    {
                        // Credit is assigned before partialCheck grows, so the returned length
                        // ends at the tile boundary of the last clear probe and never includes the
                        // failing step.
                        runwayLength = partialCheck;

                        tileMapRect.X += THConstants.TILE_WIDTH;
                        position.X += THConstants.TILE_WIDTH;

                        partialCheck += THConstants.TILE_WIDTH;
                    }

                }
                else if (mFacing == THFacingDirs.Left)
                {
                    if ((DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(tileMapRect.Left, (position.Y - 1.0f)) == false) ||
                        (DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(tileMapRect.Left, (position.Y + 1.0f)) == true))
                    {
                        foundWall = true;
                    }
                    else
                    {
                        runwayLength = partialCheck;

                        tileMapRect.X -= THConstants.TILE_WIDTH;
                        position.X -= THConstants.TILE_WIDTH;

                        partialCheck += THConstants.TILE_WIDTH;
                    }
                }
            }

            return runwayLength;
        }

        /// <summary>
        /// A surfaced drone switches to the Idle animation, while a submerged one keeps its current
        /// animation. The loop sound pauses until IDLE expires and resumes it.
        /// </summary>
        private void EnterIdle(float frames)
        {
            if (mSubmerged == false)
            {
                mSprite.PlayAnimation("Idle", true);
            }

            mState = THIceDroneState.IDLE;
            mIdleFrames = frames;

            mSoundLoop.Pause();
        }

        private void TurnAround()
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

        internal override bool CanApplyHack(THHackEffectType type)
        {
            // A hack that would repeat the current state is refused before the base rules are
            // consulted.
            if ((mSubmerged == true) && (type == THHackEffectType.SUBMERGE))
            {
                return false;
            }
            else if ((mSubmerged == false) && (type == THHackEffectType.SURFACE))
            {
                return false;
            }

            return base.CanApplyHack(type);
        }

        protected override void ApplyInstantHack(THHackEffect hack)
        {
            base.ApplyInstantHack(hack);

            switch (hack.mData.mType)
            {
                case THHackEffectType.SUBMERGE:
                    {
                        // Locks the drone out of the automatic surfacing and diving done in DRIVE.
                        mLockedInSubmergedOrSurfaceState = true;
                        Submerge();
                    }
                    break;

                case THHackEffectType.SURFACE:
                    {
                        mLockedInSubmergedOrSurfaceState = true;
                        Surface();
                    }
                    break;
            }
        }

        /// <summary>
        /// Resets the patrol and trail timers, so a new dive gets a full 256-frame patrol and its
        /// first trail puff 12 frames later. Debris appears half a tile ahead of mPosition in the
        /// facing direction, mirrored to match.
        /// </summary>
        private void Submerge()
        {
            mSubmerged = true;
            mState = THIceDroneState.TOSUBMERGED;
            mPatrolFrames = PATROL_TICKS;
            mTrailFrames = TRAIL_PERIOD;

            mSoundLoop.SetVolume(SUBMERGED_VOLUME);

            Vector2 debrisPosition = mPosition;

            if (mFacing == THFacingDirs.Left)
            {
                debrisPosition.X += -THConstants.TILE_WIDTH / 2.0f;
            }
            else
            {
                debrisPosition.X += THConstants.TILE_WIDTH / 2.0f;
            }

            THSpriteExplosion debris = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("SubmergeSnowBurst", debrisPosition, null, null, GetAllegiance());
            if (debris != null)
            {
                if (mFacing == THFacingDirs.Right)
                {
                    debris.mSprite.SetFlip(SpriteEffects.None);
                }
                else
                {
                    debris.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }

                debris.SetTint(mDebrisTint);
            }

            mSprite.PlayAnimation("Submerge", true);
        }

        private void Surface()
        {
            mSubmerged = false;
            mState = THIceDroneState.TOSURFACE;
            // Unlike Submerge, this leaves the trail timer as it is; the timer only counts down
            // while submerged.
            mPatrolFrames = PATROL_TICKS;

            mSoundLoop.SetVolume(SURFACE_VOLUME);

            Vector2 debrisPosition = mPosition;

            if (mFacing == THFacingDirs.Left)
            {
                debrisPosition.X += -THConstants.TILE_WIDTH / 2.0f;
            }
            else
            {
                debrisPosition.X += THConstants.TILE_WIDTH / 2.0f;
            }

            THSpriteExplosion debris = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("SurfaceSnowBurst", debrisPosition, null, null, GetAllegiance());
            if (debris != null)
            {
                if (mFacing == THFacingDirs.Right)
                {
                    debris.mSprite.SetFlip(SpriteEffects.None);
                }
                else
                {
                    debris.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }

                debris.SetTint(mDebrisTint);
            }

            mSprite.PlayAnimation("Surface", true);
        }

        /// <summary>
        /// While submerged, the returned bounds carry DISABLED collision flags; only the flags
        /// change.
        /// </summary>
        public override THCollidable GetWorldCollisionBounds()
        {
            THCollidable collidable = base.GetWorldCollisionBounds();
            if (mSubmerged == true)
            {
                collidable.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
            }

            return collidable;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Nothing moves while dead, paused or stunned by damage; the base update still runs.
            if (mIsAlive == true && mPaused == false && mDamageStunFrames == 0)
            {
                // With no target, the distance stays at float.MaxValue on both axes. Every
                // within-range check then fails, and the surfaced retreat check (more than 100)
                // passes.
                Vector2 enemyRelativeDistance = Vector2.One * float.MaxValue;
                THCharacter enemy = GetTargetEnemy();
                if (enemy != null)
                {
                    enemyRelativeDistance = enemy.GetPosition() - mPosition;
                }

                mSoundLoop.SetPosition(mPosition);

                // Aggro decays only while submerged, so a surfaced drone stays aggro until it
                // dives again. When it expires, the drone drops back to drive speed.
                if (mSubmerged == true && mAggro == true)
                {
                    mAggroTicks -= elapsedFrames;

                    if (mAggroTicks <= 0.0f)
                    {
                        mAggroTicks = 0.0f;
                        mAggro = false;
                        mSpeed = DRIVE_SPEED;
                    }
                }

                switch (mState)
                {
                    case THIceDroneState.IDLE:
                        {
                            mIdleFrames -= elapsedFrames;

                            // Ending an idle always turns the drone around and gives it a fresh
                            // patrol. An unaggroed drone that meets a wall therefore waits 64
                            // frames and then drives back.
                            if (mIdleFrames <= 0)
                            {
                                mIdleFrames = 0;
                                mPatrolFrames = PATROL_TICKS;
                                
                                TurnAround();
                                
                                mSoundLoop.Resume();
                                mState = THIceDroneState.DRIVE;

                                if (mSubmerged == false)
                                {
                                    mSprite.PlayAnimation("Drive", true);
                                }
                                else
                                {
                                    mSprite.PlayAnimation("DriveSubmerged", true);
                                }

                                mPatrolFrames = PATROL_TICKS;
                            }
                        }
                        break;

                    case THIceDroneState.DRIVE:
                        {
                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = mSpeed;
                            }
                            else
                            {
                                mVelocity.X = -mSpeed;
                            }

                            // The position is advanced tentatively and the sprite moved there
                            // before the probe. mPosition takes the new value only if no wall is
                            // found.
                            Vector2 newPosition = mPosition + (mVelocity * elapsedFrames);
                            mSprite.SetPosition(newPosition);

                            RectangleF worldRect = GetWorldCollisionBounds().CreateBoundingRect();

                            bool hitWall = false;

                            // The probe looks one step (mVelocity.X) past the facing edge. It
                            // reports blocked if the point just above mPosition.Y is solid, or if
                            // the point just below is passable or a platform, so drop-offs stop
                            // the drone just as walls do.
                            if (mFacing == THFacingDirs.Right)
                            {
                                if ((DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Right + mVelocity.X, (mPosition.Y - 1.0f)) == false) ||
                                    (DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Right + mVelocity.X, (mPosition.Y + 1.0f)) == true))
                                {
                                    hitWall = true;
                                }
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                if ((DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Left + mVelocity.X, (mPosition.Y - 1.0f)) == false) ||
                                    (DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(worldRect.Left + mVelocity.X, (mPosition.Y + 1.0f)) == true))
                                {
                                    hitWall = true;
                                }
                            }

                            if (hitWall == false)
                            {
                                mPosition = newPosition;
                            }
                            else
                            {
                                // An unaggroed drone idles and then turns; an aggro drone turns
                                // straight away and keeps charging.
                                if (mAggro == false)
                                {
                                    EnterIdle(IDLE_FRAMES);
                                }
                                else
                                {
                                    TurnAround();
                                }
                            }

                            // While aggro, the patrol timer just stays at 0, so patrol expiry
                            // never interrupts a chase.
                            mPatrolFrames -= elapsedFrames;
                            if (mPatrolFrames <= 0.0f)
                            {
                                mPatrolFrames = 0.0f;

                                if (mAggro == false)
                                {
                                    EnterIdle(IDLE_FRAMES);
                                    // break leaves the switch, skipping the ambush and trail logic
                                    // for this update.
                                    break;
                                }
                            }

                            // Only a submerged drone with a target gains aggro, and not while the
                            // target is a hero who is off the ground.
                            if (mSubmerged == true && enemy != null)
                            {
                                THHero enemyHero = enemy as THHero;
                                if (enemyHero == null || enemyHero.IsGrounded())
                                {
                                    if (Math.Abs(enemyRelativeDistance.X) <= AGGRO_RANGE_X &&
                                        Math.Abs(enemyRelativeDistance.Y) <= AGGRO_RANGE_Y)
                                    {
                                        // Each sighting refreshes aggro to the full 120 frames,
                                        // raises speed to 1.5 and turns the drone to face the
                                        // target.
                                        mAggroTicks = AGGRO_TICKS;
                                        mAggro = true;
                                        mSpeed = CHARGE_SPEED;
                                        if (enemyRelativeDistance.X < 0.0f)
                                            mFacing = THFacingDirs.Left;
                                        else
                                            mFacing = THFacingDirs.Right;
                                    }

                                    if (mAggro && !mLockedInSubmergedOrSurfaceState)
                                    {
                                        // At charge speed, for example, the drone surfaces only
                                        // with 48 units of clear runway ahead and the target
                                        // within 96 across.
                                        float submergeTime = SUBMERGE_FRAMES * mSpeed;
                                        if (Math.Abs(enemyRelativeDistance.X) <= ATTACK_RANGE_X &&
                                            Math.Abs(enemyRelativeDistance.Y) <= AGGRO_RANGE_Y &&
                                            GetRunWayLength() >= submergeTime)
                                        {
                                            Surface();
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // This branch is reached when surfaced, or when submerged with no
                                // target. The dive needs one extra step of runway: 32 × 1.5 + 1.5
                                // = 49.5 units at charge speed.
                                if (mAggro && !mLockedInSubmergedOrSurfaceState)
                                {
                                    float submergeTime = SUBMERGE_FRAMES * mSpeed + mSpeed;
                                    if (Math.Abs(enemyRelativeDistance.X) > RETREAT_RANGE_X && GetRunWayLength() >= submergeTime)
                                    {
                                        Submerge();
                                        break;
                                    }
                                }
                            }

                            if (mSubmerged == true)
                            {
                                // The trail is emitted only while submerged, and it also continues
                                // while aggro.
                                mTrailFrames -= elapsedFrames;

                                if (mTrailFrames <= 0.0f)
                                {
                                    THSpriteExplosion debris = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("SnowBurrowTrail", mPosition, null, null, GetAllegiance());
                                    if (debris != null)
                                    {
                                        if (mFacing == THFacingDirs.Right)
                                        {
                                            debris.mSprite.SetFlip(SpriteEffects.None);
                                        }
                                        else
                                        {
                                            debris.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                                        }

                                        debris.SetTint(mDebrisTint);
                                    }

                                    // Adding the period instead of resetting keeps the spacing
                                    // steady. At 5 frames per update the timer runs 12, 7, 2, then
                                    // -3 (emit), then 9.
                                    mTrailFrames += TRAIL_PERIOD;
                                }
                            }
                        }
                        break;

                    case THIceDroneState.TOSURFACE:
                    case THIceDroneState.TOSUBMERGED:
                        {
                            // During a transition the drone moves at the current speed without
                            // wall probes until the animation finishes. It then returns to DRIVE
                            // with the drive animation that matches mSubmerged.
                            if (mSprite.IsFinished() == true)
                            {
                                if (mSubmerged == true)
                                {
                                    mSprite.PlayAnimation("DriveSubmerged", true);
                                }
                                else
                                {
                                    mSprite.PlayAnimation("Drive", true);
                                }

                                mState = THIceDroneState.DRIVE;
                            }
                            else
                            {

                                if (mFacing == THFacingDirs.Right)
                                {
                                    mVelocity.X = mSpeed;
                                }

                                else
                                {
                                    mVelocity.X = -mSpeed;
                                }

                                Vector2 newPosition = mPosition + (mVelocity * elapsedFrames);
                                mSprite.SetPosition(newPosition);
                                mPosition = newPosition;                                
                            }

                            
                        }
                        break;

                    default:
                        break;
                }

                // The flip follows mFacing on every update, covering each path that changed it.
                if (mFacing == THFacingDirs.Left)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }
            }
            
            base.UpdateInternal(elapsedFrames);
        }        
    }
}
