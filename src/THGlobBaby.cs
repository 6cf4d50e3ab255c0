/*
 * Drives a small ground NPC that walks along platforms, turns around at walls and ledges, and
 * leaps at a nearby enemy it can see. The per-frame logic is a two-state machine in
 * UpdateInternal. WALK snaps the NPC to terrain, moves it with tile collision and watches for a
 * target. JUMP applies gravity until a bottom collision returns it to WALK. EnterJump and
 * EnterFall are the only ways into the airborne state, and both set mRising to control the apex
 * reset. Knockback bypasses the state machine entirely, and the base update always runs
 * afterwards.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THGlobBaby))]
    class THGlobBaby : THNPC
    {
        #region Type Declarations

        enum GlobBabyMovingDirs
        {
            Right,
            Left,
        }

        #endregion

        /// <summary>
        /// Both ranges are compared against the plain distance (Length, not its square) from
        /// mPosition to the enemy's hurt-bounds center, so they are in world units.
        /// </summary>
        const float VISION_RANGE = 96f;
        const float ATTACK_RANGE = 32f;

        /// <summary>
        /// Walking moves at IDLE_SPEED per frame on X; a jump's X speed is drawn between
        /// MIN_JUMPING_SPEED and MAX_JUMPING_SPEED.
        /// </summary>
        const float IDLE_SPEED = 0.75f;
        const float MIN_JUMPING_SPEED = 0.5f;
        internal const float MAX_JUMPING_SPEED = 1.5f;

        const float JUMP_HEIGHT = 48f;
        const float JUMP_TIME = 24f;
        /// <summary>
        /// Frames that must pass after a jump before another may start; counted down only while
        /// walking.
        /// </summary>
        const float JUMP_COOLDOWN = 45f;

        /// <summary>
        /// Caps downward speed so a long fall cannot tunnel through thin collision.
        /// </summary>
        const float MAX_FALL_SPEED = 5f;

        enum GlobBabyState
        {
            IDLE,
            WALK,
            JUMP
        };

        /// <summary>
        /// Starting in JUMP with mRising false means a freshly spawned glob falls under gravity
        /// until its first bottom collision switches it to WALK.
        /// </summary>
        GlobBabyState mState = GlobBabyState.JUMP;

        /// <summary>
        /// True from EnterJump until the vertical velocity first turns downward; the JUMP state
        /// uses it to zero the velocity once at the apex.
        /// </summary>
        bool mRising = false;

        float mJumpVelocity;
        float mGravity;

        /// <summary>
        /// Updated only when line of sight is confirmed; the WALK state steers toward it.
        /// </summary>
        Vector2 mLastKnownEnemyPosition;

        float mJumpCooldown = 0f;

        GlobBabyMovingDirs mMovingDir = GlobBabyMovingDirs.Left;

        public static void AddToFactory()
        {
            // Registers Create with the NPC factory under this class's name, so map data naming it
            // can spawn this type.
            THNPCFactory.AddDelegate("THGlobBaby", Create);
        }

        /// <summary>
        /// Ignores the map object and flip flags, so the base constructor gets a null map object:
        /// no persistent save data and no item bag drop.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THGlobBaby(content, npcData, position);
        }

        public THGlobBaby(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);
            mMovingDir = GlobBabyMovingDirs.Right;
            mVelocity.X = IDLE_SPEED;

            mSprite.SetPosition(position);

            // With jump velocity -4 and gravity 1/6 per frame, rising lasts 4 / (1/6) = 24 frames
            // at one elapsed frame each, peaking about 4*24 - (1/6)*24*24/2 = 48 units up.
            mJumpVelocity = -4f;
            mGravity = .25f * 2 / 3;
        }

        /// <summary>
        /// Sets the facing from the sign of xSpeed; zero counts as right. It launches upward,
        /// restarts the cooldown, and puts the glob in the airborne state with mRising set.
        /// </summary>
        internal void EnterJump(float xSpeed)
        {
            if (xSpeed < 0)
                mMovingDir = GlobBabyMovingDirs.Left;
            else
                mMovingDir = GlobBabyMovingDirs.Right;

            mVelocity.X = xSpeed;
            mVelocity.Y = mJumpVelocity;

            mSprite.PlayAnimation("Jump", true);
            PlayAdditionalSound("Roar2", mPosition, 1f);

            mState = GlobBabyState.JUMP;
            mRising = true;
            mJumpCooldown = JUMP_COOLDOWN;
        }

        /// <summary>
        /// Used when walking finds no ground; vertical speed starts at zero so the drop begins
        /// gently, with no upward phase.
        /// </summary>
        private void EnterFall()
        {
            mVelocity.Y = 0f;
            mSprite.PlayAnimation("Fall", true);
            mState = GlobBabyState.JUMP;
            mRising = false;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // While knocked back, movement comes only from the shared walking knockback, and
                // the AI and state machine are skipped.
                if (mKnockback)
                {
                    UpdateWalkingKnockback(elapsedFrames, false);
                }
                else
                {
                    bool sawEnemy = false;
                    Vector2 enemyPosition = Vector2.Zero;
                    Vector2 vecToEnemy = Vector2.Zero;
                    // With no target the distance stays at float.MaxValue, so both range checks
                    // fail and the glob just patrols.
                    float distSqToEnemy = float.MaxValue;

                    Vector2 myCenter = GetWorldCollisionBounds().mCenter;

                    THCharacter clostestEnemy = GetTargetEnemy();
                    THCollidable hurtBounds = default(THCollidable);

                    if (clostestEnemy != null)
                    {
                        hurtBounds = clostestEnemy.GetWorldHurtBounds();
                        enemyPosition = hurtBounds.mCenter;

                        // Measured from mPosition rather than myCenter; line of sight, however, is
                        // traced from myCenter.
                        vecToEnemy = enemyPosition - mPosition;
                        distSqToEnemy = vecToEnemy.Length();
                    }

                    switch (mState)
                    {
                        case GlobBabyState.WALK:
                            {
                                // Clamped to zero so the == 0 test below can fire; a jump is taken
                                // only after at least JUMP_COOLDOWN frames of walking.
                                mJumpCooldown -= elapsedFrames;
                                if (mJumpCooldown <= 0)
                                    mJumpCooldown = 0;

                                //if you see an enemy and it's close, chase it
                                if (distSqToEnemy <= VISION_RANGE)
                                {
                                    // A null result means the trace to the hurt bounds was blocked
                                    // within VISION_RANGE.
                                    float? distanceTest = THAIComponent.HasLineOfSight(myCenter, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), hurtBounds);
                                    if (distanceTest != null)
                                    {
                                        sawEnemy = true;
                                        mLastKnownEnemyPosition = enemyPosition;
                                    }
                                }

                                if (sawEnemy)
                                {
                                    // Turns toward the last seen position at walking speed; on a
                                    // tie in X it faces right.
                                    if (mLastKnownEnemyPosition.X < mPosition.X)
                                    {
                                        mMovingDir = GlobBabyMovingDirs.Left;
                                        mVelocity.X = -IDLE_SPEED;
                                    }
                                    else
                                    {
                                        mMovingDir = GlobBabyMovingDirs.Right;
                                        mVelocity.X = IDLE_SPEED;
                                    }

                                    //if close enough, jump
                                    if (mJumpCooldown == 0 && distSqToEnemy <= ATTACK_RANGE)
                                    {
                                        // The random speed magnitude gets the facing's sign. The
                                        // break skips this frame's ground physics, so the jump
                                        // velocity takes effect next frame in the JUMP branch.
                                        float xSpeed = mRandom.NextFloat(MIN_JUMPING_SPEED, MAX_JUMPING_SPEED);
                                        if (mMovingDir == GlobBabyMovingDirs.Left)
                                            xSpeed = -xSpeed;

                                        EnterJump(xSpeed);
                                        break;
                                    }
                                }

                                bool newBottomTouching;
                                int currentRoomLayer;

                                THCollidable localBounds = GetLocalCollisionBounds();
                                RectangleF localRect = localBounds.CreateBoundingRect();

                                // Snaps mPosition onto the terrain under the local bounds, and
                                // reports whether the bottom touches ground before the horizontal
                                // move is resolved.
                                newBottomTouching = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition, localRect,
                                                                                        true, true, out currentRoomLayer);

                                THCollisionResults results;

                                bool collision = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                     mPosition, localRect, mVelocity, elapsedFrames,
                                                                     newBottomTouching, false, out results);

                                mPosition = results.mNewPosition;
                                mVelocity = results.mNewVelocity;

                                //if no ground, fall
                                if (!newBottomTouching)
                                {
                                    // Losing the ground mid-walk starts a fall, and the
                                    // turn-around checks are skipped this frame.
                                    EnterFall();
                                    break;
                                }

                                THCollidable worldBounds = GetWorldCollisionBounds();

                                RectangleF worldRect = worldBounds.CreateBoundingRect();

                                // Turns back when tile collision blocked the leading side, or when
                                // the tile just past the leading edge, one unit below mPosition.Y,
                                // is a gap, so the glob never walks off a ledge on its own.
                                if (mMovingDir == GlobBabyMovingDirs.Right)
                                {
                                    //if no ground or blocked, walk the other way
                                    if ((collision && (results.mCollisionDirs & THCollisionDirs.Right) != 0) || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(worldRect.Right, mPosition.Y + 1))
                                    {
                                        mVelocity.X = -IDLE_SPEED;
                                        mMovingDir = GlobBabyMovingDirs.Left;
                                    }
                                }
                                else if (mMovingDir == GlobBabyMovingDirs.Left)
                                {
                                    //if no ground or blocked, walk the other way
                                    if ((collision && (results.mCollisionDirs & THCollisionDirs.Left) != 0) || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(worldRect.Left, mPosition.Y + 1))
                                    {
                                        mVelocity.X = IDLE_SPEED;
                                        mMovingDir = GlobBabyMovingDirs.Right;
                                    }
                                }
                            }
                            break;

                        case GlobBabyState.JUMP:
                            {
                                // At the apex the upward flag clears and the velocity resets to 0,
                                // so the descent starts from rest and gravity alone builds speed
                                // to MAX_FALL_SPEED.
                                if (mRising && mVelocity.Y > 0)
                                {
                                    mRising = false;
                                    mVelocity.Y = 0;
                                }

                                mVelocity.Y += mGravity * elapsedFrames;

                                if (mVelocity.Y > MAX_FALL_SPEED)
                                {
                                    mVelocity.Y = MAX_FALL_SPEED;
                                }

                                THCollisionResults results;

                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                     mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out results);

                                mPosition = results.mNewPosition;
                                mVelocity = results.mNewVelocity;

                                //on impact
                                if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    // Landing plays Land, queues Idle to follow it, and returns to
                                    // WALK. The cooldown is not reset here.
                                    mSprite.PlayAnimation("Land", true);
                                    mSprite.QueueAnimation("Idle", 0);
                                    mState = GlobBabyState.WALK;
                                }
                            }
                            break;
                    };
                }
            }

            // Runs even when dead or paused, so the base melee hit test and death timer still
            // advance.
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
