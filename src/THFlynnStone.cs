/*
 * Drives a ground enemy that walks short patrols and, when the hero is ahead of it, revs up and
 * charges until it hits a wall, falling when the ground runs out beneath it. UpdateInternal
 * switches on mState: IDLE and WALK can start REV through TryEnterRev, REV waits for its animation
 * and starts CHARGE, and CHARGE either bumps a wall and returns to IDLE with a cooldown or drops
 * into FALL. FALL returns to CHARGE on landing. TakeDamage also starts REV from IDLE or WALK after
 * facing the hero, while mCooldownFrames only limits the idle-time check.
 */
using System;

namespace WelveRex
{
    class THFlynnStone : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// IDLE and WALK alternate as the patrol; REV, CHARGE and FALL make up the attack, which
        /// only ends through a wall bump during CHARGE.
        /// </summary>
        enum THFlynnStoneState
        {
            IDLE,
            WALK,
            REV,
            CHARGE,
            FALL,
        }

        #endregion

        // Constants.
        const float c_fAggroRangeX = 160.0f;
        /// <summary>
        /// The vertical window in TryEnterRev is asymmetric: the hero's centre Y minus this enemy's
        /// may run from -32 up to 96, so the hero can be much further away in positive Y than in
        /// negative Y.
        /// </summary>
        const float c_fAggroRangeYPos = 96.0f;
        const float c_fAggroRangeYNeg = -32.0f;
        const float c_fWalkSpeed = 2.0f;
        /// <summary>
        /// Used both while charging and as the velocity EnterRev sets; three times the walking
        /// speed.
        /// </summary>
        const float c_fChargeSpeed = 6.0f;
        /// <summary>
        /// Idle length after a blocked walk, a finished patrol or a wall bump.
        /// </summary>
        const float c_fIdleFrames = 64.0f;

        /// <summary>
        /// Each WALK lasts this many frames before idling.
        /// </summary>
        const float c_fPatrolTicks = 120.0f;
        /// <summary>
        /// Added to vertical velocity per frame in FALL, with the speed capped at 5; from rest the
        /// cap is reached after 10 frames.
        /// </summary>
        const float c_fGravity = 0.5f;
        const float c_fAggroSpeedFactor = 2.0f;
        /// <summary>
        /// Set after a wall bump; IDLE counts it down before it lets TryEnterRev run again.
        /// </summary>
        const float c_fCooldownTicks = 60.0f;

        // Sounds.
        THSoundEffect mChargeSound;
        THSoundEffect mLandSound;
        /// <summary>
        /// Played at the start of every rev, including one triggered by a hit.
        /// </summary>
        THSoundEffect mRevSound;

        /// <summary>
        /// Starts at zero, so the first idle can rev at once; IDLE clamps it back to zero once it
        /// runs out.
        /// </summary>
        float mCooldownFrames;

        // The enemy's state
        THFlynnStoneState mState = THFlynnStoneState.WALK;
        /// <summary>
        /// Counts down during WALK; reaching zero ends the walk.
        /// </summary>
        float mPatrolFrames;
        /// <summary>
        /// Counts down in IDLE; the constructor leaves it at zero.
        /// </summary>
        float mIdleFrames;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="content">The content for this NPC.</param>
        /// <param name="npcData">Data for this NPC.</param>
        /// <param name="position">Position for this NPC.</param>
        /// <param name="mapObject">The map object this NPC was placed from.</param>
        public THFlynnStone(Microsoft.Xna.Framework.Content.ContentManager content,
            THNPCData npcData, Microsoft.Xna.Framework.Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            // Default state.
            mState = THFlynnStoneState.IDLE;
            // mIdleFrames is still zero here, so the first idle update flips facing and starts
            // walking, unless the hero is already ahead and in range.
            mSprite.PlayAnimation("FlynnStoneIdle", true);

            // Set initial direction from TMX flipped flag.
            if (mapObject != null && mapObject.mFlipH)
            {
                // A horizontally flipped map object faces right; a null mapObject falls through to
                // facing left.
                mFacing = THFacingDirs.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }

            // The position gets offset by th sprites offset.
            mSprite.SetPosition(position);

            // Audio.
            mChargeSound = GetAdditionalSound("Charge");
            mLandSound = GetAdditionalSound("Land");
            mRevSound = GetAdditionalSound("Rev");
        }

        /// <summary>
        /// Called when this object enters a room.
        /// </summary>
        /// <param name="room">The new room.</param>
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Caches the TrapClawDebris explosion that CHARGE starts on a wall bump.
            DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("TrapClawDebris");
        }

        /// <summary>
        /// Take some damage.
        /// </summary>
        /// <param name="weapon">The weapon being taken.</param>
        /// <param name="attacker">The character doing the attacking.</param>
        public override THDamageResult TakeDamage(THWeapon weapon,
            THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Perform base behavior.
            THDamageResult ret = base.TakeDamage(weapon, attacker, ref collisionResults);

            // Only a wound during IDLE or WALK reacts; hits while revving, charging or falling
            // leave the state alone.
            if (ret == THDamageResult.WOUNDED &&
                (mState == THFlynnStoneState.IDLE || mState == THFlynnStoneState.WALK))
            {
                // Check to see if the hero is behind us when we have been hit.
                Microsoft.Xna.Framework.Vector2 v = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() -
                    GetWorldCollisionBounds().GetCenter();

                // The enemy turns toward the hero before revving, so a hit from behind also starts
                // a charge at the hero; an X offset of exactly zero faces left. Range and cooldown
                // are not checked here.
                if (v.X > 0)
                {
                    mFacing = THFacingDirs.Right;
                }
                else
                {
                    mFacing = THFacingDirs.Left;
                }

                // Enter charge.
                EnterRev();
            }

            return ret;
        }

        /// <summary>
        /// Enter idle behavior.
        /// </summary>
        /// <param name="frames">The frame duration.</param>
        private void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("FlynnStoneIdle", true);
            // Restores the normal time stretch that EnterCharge lowers.
            mSprite.SetTimeStretch(1.0f);
            mState = THFlynnStoneState.IDLE;
            mIdleFrames = frames;
        }

        /// <summary>
        /// Enter rev behavior.
        /// </summary>
        private void EnterRev()
        {
            // Horizontal velocity is set to charge speed in the facing direction, but the REV case
            // itself does not move mPosition; CHARGE applies the speed again every frame.
            mState = THFlynnStoneState.REV;
            mSprite.PlayAnimation("FlynnStoneRev", true);
            mSprite.SetTimeStretch(1.0f);
            mRevSound.Play();
            if (mFacing == THFacingDirs.Right)
            {
                mVelocity.X = c_fChargeSpeed;
            }
            else
            {
                mVelocity.X = -c_fChargeSpeed;
            }
        }

        /// <summary>
        /// Enter walk behavior.
        /// </summary>
        private void EnterWalk()
        {
            mState = THFlynnStoneState.WALK;
            mPatrolFrames = c_fPatrolTicks;
            // Walking and charging share the FlynnStoneCharge animation; walking plays it at time
            // stretch 1.0.
            mSprite.PlayAnimation("FlynnStoneCharge", true);
            mSprite.SetTimeStretch(1.0f);
        }

        /// <summary>
        /// Enter charge behavior.
        /// </summary>
        private void EnterCharge()
        {
            mState = THFlynnStoneState.CHARGE;
            mSprite.PlayAnimation("FlynnStoneCharge", true);
            // Time stretch 0.5 on the same animation that walking plays at 1.0.
            mSprite.SetTimeStretch(0.5f);
            mChargeSound.Play();
        }

        /// <summary>
        /// Enter fall behavior.
        /// </summary>
        private void EnterFall()
        {
            // Only the state changes; the charge animation keeps playing and horizontal velocity
            // stays at charge speed, so the fall carries on forward.
            mState = THFlynnStoneState.FALL;
        }

        /// <summary>
        /// Performs necessary updates to enter charging state.
        /// </summary>
        private bool TryEnterRev(float elapsedFrames, Microsoft.Xna.Framework.Vector2 enemyDistance)
        {
            // Example: hero centre 150 px left and 40 px in positive Y while facing Left passes;
            // at 170 px left, or 40 px in negative Y, it fails, and so does any hero behind the
            // enemy.
            if (Math.Abs(enemyDistance.X) <= c_fAggroRangeX &&
                enemyDistance.Y >= c_fAggroRangeYNeg &&
                enemyDistance.Y <= c_fAggroRangeYPos &&
                ((enemyDistance.X > 0 && mFacing == THFacingDirs.Right) ||
                (enemyDistance.X < 0 && mFacing == THFacingDirs.Left)))
            {
                EnterRev();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Update this enemy.
        /// </summary>
        /// <param name="elapsedFrames">The elapsed frames.</param>
        protected override void UpdateInternal(float elapsedFrames)
        {
            // Behaviour runs only while alive, unpaused and not in damage stun; the base update
            // below runs regardless.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
            {
                // Compute a few variables.
                Microsoft.Xna.Framework.Vector2 enemyDistance = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() -
                    GetWorldCollisionBounds().GetCenter();

                switch (mState)
                {
                    case THFlynnStoneState.IDLE:
                        // The cooldown gates only the rev check; the idle timer below keeps
                        // running either way, and a successful rev breaks out before it is
                        // reached.
                        mCooldownFrames -= elapsedFrames;
                        if (mCooldownFrames <= 0.0f)
                        {
                            mCooldownFrames = 0.0f;
                            if (TryEnterRev(elapsedFrames, enemyDistance))
                            {
                                break;
                            }
                        }

                        mIdleFrames -= elapsedFrames;
                        if (mIdleFrames <= 0.0f)
                        {
                            // Reset timer.
                            mIdleFrames = 0.0f;
                            // Facing flips at once when the idle ends, with no turn animation,
                            // then walking starts in the new direction; EnterWalk refills the
                            // patrol timer again.
                            mPatrolFrames = c_fPatrolTicks;

                            // New state
                            if (mFacing == THFacingDirs.Right)
                            {
                                mFacing = THFacingDirs.Left;
                            }
                            else
                            {
                                mFacing = THFacingDirs.Right;
                            }

                            EnterWalk();
                        }
                        break;
                    case THFlynnStoneState.WALK:
                        // Compute cooldown.
                        if (!TryEnterRev(elapsedFrames, enemyDistance))
                        {
                            // Update position.
                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = c_fWalkSpeed;
                            }
                            else
                            {
                                mVelocity.X = -c_fWalkSpeed;
                            }
                            // The candidate position goes to the sprite first and to mPosition
                            // only when the bumper allows it.
                            Microsoft.Xna.Framework.Vector2 targetPosition = mPosition + mVelocity * elapsedFrames;
                            mSprite.SetPosition(targetPosition);

                            // Check bumper.
                            RectangleF rect = GetWorldCollisionBounds().GetChildCollision(0).CreateBoundingRect();
                            bool blocked = false;
                            if (mFacing == THFacingDirs.Right)
                            {
                                // Blocked when the point one pixel above mPosition.Y, one frame of
                                // velocity ahead of the leading edge, is solid (a wall) or the
                                // point one pixel below is passable (a drop); either case idles
                                // for c_fIdleFrames without moving.
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Right + mVelocity.X, mPosition.Y - 1) ||
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Right + mVelocity.X, mPosition.Y + 1))
                                {
                                    blocked = true;
                                    EnterIdle(c_fIdleFrames);
                                }
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Left + mVelocity.X, mPosition.Y - 1) ||
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Left + mVelocity.X, mPosition.Y + 1))
                                {
                                    blocked = true;
                                    EnterIdle(c_fIdleFrames);
                                }
                            }

                            // Set position.
                            if (!blocked)
                            {
                                mPosition = targetPosition;
                            }

                            // Patrol time.
                            mPatrolFrames -= elapsedFrames;
                            // A walk ends after c_fPatrolTicks frames; the idle that follows flips
                            // facing, giving back-and-forth patrols.
                            if (mPatrolFrames <= 0.0f)
                            {
                                mPatrolFrames = 0.0f;
                                EnterIdle(c_fIdleFrames);
                            }
                        }
                        break;
                    // Charging has no timer; it lasts until a wall bump, or until the ground runs
                    // out and FALL takes over.
                    case THFlynnStoneState.CHARGE:
                        {
                            // Update position.
                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = c_fChargeSpeed;
                            }
                            else
                            {
                                mVelocity.X = -c_fChargeSpeed;
                            }
                            Microsoft.Xna.Framework.Vector2 targetPosition = mPosition + mVelocity * elapsedFrames;
                            mSprite.SetPosition(targetPosition);

                            // Check bumper.
                            RectangleF rect = GetWorldCollisionBounds().GetChildCollision(0).CreateBoundingRect();
                            bool bumped = false;
                            if (mFacing == THFacingDirs.Right)
                            {
                                // Only a wall at the leading edge counts as a bump, with no
                                // velocity lookahead and no floor probe; running off a ledge is
                                // handled by ElevateToTerrain below instead.
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Right, mPosition.Y - 1))
                                {
                                    // Debris spawns at the struck edge, 16 px above mPosition.Y,
                                    // with no allegiance.
                                    Microsoft.Xna.Framework.Vector2 explosionPostion =
                                        new Microsoft.Xna.Framework.Vector2(rect.Right, mPosition.Y - 16);

                                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("TrapClawDebris",
                                        explosionPostion, null, null, THAllegiance.NONE);

                                    bumped = true;
                                    GetAdditionalSound("Land").Play();
                                    // The 60-frame cooldown is shorter than the 64-frame idle, so
                                    // with elapsedFrames 1 the enemy may rev again 4 frames before
                                    // that idle would end.
                                    mCooldownFrames = c_fCooldownTicks;
                                    EnterIdle(c_fIdleFrames);
                                }                                
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Left, mPosition.Y - 1))
                                {
                                    Microsoft.Xna.Framework.Vector2 explosionPostion =
                                        new Microsoft.Xna.Framework.Vector2(rect.Left, mPosition.Y - 16);

                                    THSpriteExplosion explosion = 
                                        DalviLin.GetGameplay().GetEffectsManager().StartExplosion("TrapClawDebris",
                                        explosionPostion, null, null, THAllegiance.NONE);

                                    // StartExplosion may return null; only the left-side debris is
                                    // flipped horizontally, and only when an explosion came back.
                                    if (explosion != null)
                                    {
                                        explosion.mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                                    }

                                    bumped = true;
                                    GetAdditionalSound("Land").Play();
                                    mCooldownFrames = c_fCooldownTicks;
                                    EnterIdle(c_fIdleFrames);
                                }
                            }

                            if (!bumped)
                            {
                                // ElevateToTerrain gets the local bounds and may adjust
                                // targetPosition through ref. A false result switches to FALL, but
                                // the position is still taken this frame.
                                rect = GetLocalCollisionBounds().GetChildCollision(0).CreateBoundingRect();

                                // Elevate if not on ground.
                                int dY;
                                if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),
                                    ref targetPosition, rect, true, true, out dY, null))
                                {
                                    // Fall if path is clear below.
                                    EnterFall();
                                }

                                // Set position.
                                mPosition = targetPosition;
                                mSprite.SetPosition(targetPosition);
                            }
                        }
                        break;
                    case THFlynnStoneState.FALL:
                        {
                            // Update vertical velocity.
                            mVelocity.Y += c_fGravity * elapsedFrames;
                            if (mVelocity.Y > 5.0f)
                            {
                                mVelocity.Y = 5.0f;
                            }

                            // Check down first.
                            THCollisionResults collisionResults;
                            // Copies of the position and the gravity-updated velocity from before
                            // the collision, kept for the corner retry below.
                            Microsoft.Xna.Framework.Vector2 position = mPosition;
                            Microsoft.Xna.Framework.Vector2 velocity = mVelocity;
                            RectangleF rect = GetLocalCollisionBounds().GetChildCollision(0).CreateBoundingRect();

                            // The first pass moves with both horizontal and vertical velocity.
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                mPosition, rect, mVelocity, elapsedFrames,
                                false, out collisionResults);
                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;


                            // A top or bottom hit together with a left or right hit means a corner
                            // was struck. The move is then redone from the original Y using the
                            // saved velocity with X set to zero, keeping the X the first pass
                            // reached.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Top) != 0 ||
                                (collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                if ((collisionResults.mCollisionDirs & THCollisionDirs.Left) != 0 ||
                                    (collisionResults.mCollisionDirs & THCollisionDirs.Right) != 0)
                                {
                                    // Let's zero horizontal movement.
                                    velocity.X = 0;
                                    mPosition.Y = position.Y;
                                    THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                        mPosition, rect, velocity, elapsedFrames, false, out collisionResults);
                                    mPosition = collisionResults.mNewPosition;
                                    mVelocity = collisionResults.mNewVelocity;
                                }
                            }

                            // Hit the ground?
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                // Landing sets mState straight to CHARGE without EnterCharge, so
                                // the charge animation is not restarted and the charge sound does
                                // not play again.
                                GetAdditionalSound("Land").Play();
                                mState = THFlynnStoneState.CHARGE;
                            }
                        }
                        break;
                    case THFlynnStoneState.REV:
                        // REV only waits for its animation to end; the velocity EnterRev set is
                        // left as it is.
                        if (mSprite.IsFinished())
                        {
                            // Start charging.
                            EnterCharge();
                        }
                        break;
                }

                // Always update sprite facing.
                if (mFacing == THFacingDirs.Right)
                {
                    // Facing right flips the sprite, so the unflipped art faces left.
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                }
            }

            // Normal behavior.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
