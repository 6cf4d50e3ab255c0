/*
 * Drives a crawler enemy that patrols either a floor or, when spawned under a solid tile, the
 * underside of a ceiling, and drops off the ceiling when the hero passes close beneath it or
 * wounds it from below. The constructor decides the ceiling case from the tile above the spawn
 * point. UpdateInternal then runs a three-state machine each frame: IDLE counts down and reverses
 * facing, WALK steps along the surface while probing the tiles ahead, and FALL applies gravity
 * through THRectanglePhysics until the creature lands and walks on the floor. mIsOnCeiling is read
 * by every step: it selects the probe points, gates falling and adds a vertical sprite flip.
 */
namespace WelveRex
{
    #region THMogra

    class THMogra : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// FALL is entered only while on the ceiling and ends at the first floor contact; IDLE and
        /// WALK alternate on either surface.
        /// </summary>
        enum THMograState
        {
            FALL,
            WALK,
            IDLE,
        }

        #endregion

        #region Constants

        /// <summary>
        /// Serves both as the horizontal drop window (hero centre within ±16) and as the tile size
        /// when the constructor turns the spawn point into tile coordinates.
        /// </summary>
        private const float AGGRO_RANGE_X = 16.0f;
        /// <summary>
        /// A ceiling drop in TryToFall needs the hero's centre to be between 32 and 240 greater in
        /// Y than this one's; TakeDamage checks only the 32 minimum.
        /// </summary>
        private const float AGGRO_RANGE_Y = 240.0f;
        private const float MIN_AGGRO_Y = 32.0f;
        private const float RUN_SPEED = 2.0f;
        /// <summary>
        /// Pause, in frames, after a blocked step or an expired patrol, before the creature turns
        /// round and walks again.
        /// </summary>
        private const float IDLE_FRAMES = 64.0f;
        /// <summary>
        /// Frames a walk lasts before it pauses; the count runs down even on steps that are
        /// blocked.
        /// </summary>
        private const float PATROL_TICKS = 120.0f;
        private const int NUM_SPAWNERS = 3;
        /// <summary>
        /// Added to vertical velocity per elapsed frame while falling; the fall speed is capped at
        /// 5.
        /// </summary>
        private const float GRAVITY = 0.75f;

        #endregion

        #region Members

        private THMograState mState = THMograState.WALK;
        private float mPatrolFrames;
        /// <summary>
        /// Left at zero by the constructor, so the first IDLE update that runs ends the idle at
        /// once and starts a walk.
        /// </summary>
        private float mIdleFrames;
        /// <summary>
        /// True while hanging from a ceiling; EnterFall clears it, and nothing after the
        /// constructor sets it true again.
        /// </summary>
        private bool mIsOnCeiling;

        #endregion

        #region Initialization
        #endregion

        #region Utility

        public THMogra(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Microsoft.Xna.Framework.Vector2 position, THMapObject mapObject) :
            base(content, npcData, position, null)
        {
            mState = THMograState.IDLE;
            mSprite.PlayAnimation("MograIdle", true);

            // A horizontally flipped map object starts facing right. Unless the creature drops
            // first, the first IDLE update reverses this, so the first walk goes the other way.
            if (mapObject != null && mapObject.mFlipH)
            {
                mFacing = THFacingDirs.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }

            // Tile coordinates of the spawn point, with Y taken one unit higher. For example,
            // position (40, 50) gives tile (2, 3), and the check below then looks at tile (2, 2).
            Microsoft.Xna.Framework.Vector2 tilePos = new Microsoft.Xna.Framework.Vector2((float)System.Math.Floor(position.X / AGGRO_RANGE_X), (float)System.Math.Floor((position.Y - 1) / AGGRO_RANGE_X));
            // If the tile directly above is neither passable nor a platform, the creature hangs
            // from it. Y is snapped to the top edge of the spawn tile row, so row 3 gives Y = 48.
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Microsoft.Xna.Framework.Vector2(tilePos.X, tilePos.Y - 1)))
            {
                mPosition.Y = tilePos.Y * 16;
                mIsOnCeiling = true;
            }
            else
            {
                mIsOnCeiling = false;
            }

            // Syncs the sprite with the position, which may have been snapped above.
            mSprite.SetPosition(mPosition);
        }

        #endregion

        #region Update and Render

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult damageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Only a WOUNDED result from the base call can knock the creature off; a creature
            // already falling is left alone.
            if (damageResult == THDamageResult.WOUNDED && mIsOnCeiling && mState != THMograState.FALL)
            {
                Microsoft.Xna.Framework.Vector2 enemyDistance = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
                // The hero must be at least 32 greater in Y. Unlike TryToFall there is no
                // horizontal or upper limit, so a hit from below at any horizontal offset drops
                // it.
                if (enemyDistance.Y >= MIN_AGGRO_Y)
                {
                    EnterFall();
                }
            }
            return damageResult;
        }

        private void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("MograIdle", true);
            mState = THMograState.IDLE;
            mIdleFrames = frames;
        }

        private void EnterFall()
        {
            mIsOnCeiling = false;
            mState = THMograState.FALL;

            // The bounds are read before the vertical flip is cleared, while the sprite still
            // hangs, and Y is moved to their Bottom + 2 so the fall starts clear of the ceiling
            // tile.
            RectangleF baseRect = GetWorldCollisionBounds().CreateBoundingRect();
            mPosition.Y = baseRect.Bottom + 2.0f;
            Microsoft.Xna.Framework.Graphics.SpriteEffects newFlip = mSprite.GetFlip();
            // Only the vertical bit is removed; the horizontal facing flip is kept.
            newFlip &= ~Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically;
            mSprite.SetFlip(newFlip);

            mSprite.SetPosition(mPosition);
            mSprite.PlayAnimation("MograIdle", true);

            GetAdditionalSound("Fall").Play();
        }

        private void EnterWalk()
        {
            mState = THMograState.WALK;
            mPatrolFrames = PATROL_TICKS;
            mSprite.PlayAnimation("MograWalk", true);
        }

        /// <summary>
        /// For example, a hero 10 to the right and 100 greater in Y triggers the drop, while one 20
        /// to the right or only 20 greater in Y does not. A creature on the floor never drops.
        /// </summary>
        private bool TryToFall(float elapsedFrames, Microsoft.Xna.Framework.Vector2 enemyDistance)
        {
            if (mIsOnCeiling && System.Math.Abs(enemyDistance.X) <= AGGRO_RANGE_X && enemyDistance.Y >= MIN_AGGRO_Y && enemyDistance.Y <= AGGRO_RANGE_Y)
            {
                EnterFall();
                return true;
            }
            return false;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // AI runs only when alive, unpaused and not stunned by damage; the base update at the
            // end runs in every case.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                THCollidable heroCollider = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds();
                THCollidable enemyCollider = GetWorldCollisionBounds();
                // Hero centre minus own centre, so a positive Y means the hero has the larger Y.
                Microsoft.Xna.Framework.Vector2 enemyDistance = heroCollider.GetCenter() - enemyCollider.GetCenter();

                switch (mState)
                {
                    case THMograState.IDLE:
                        {
                            // A drop takes priority over the idle countdown; once falling, the
                            // countdown is skipped.
                            if (!TryToFall(elapsedFrames, enemyDistance))
                            {
                                mIdleFrames -= elapsedFrames;
                                if (mIdleFrames <= 0.0f)
                                {
                                    mIdleFrames = 0;
                                    mPatrolFrames = PATROL_TICKS;
                                    // Facing flips each time an idle ends, so the patrol shuttles
                                    // back and forth between obstacles.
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
                            }
                        }
                        break;
                    case THMograState.WALK:
                        {
                            if (!TryToFall(elapsedFrames, enemyDistance))
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mVelocity.X = RUN_SPEED;
                                }
                                else
                                {
                                    mVelocity.X = -RUN_SPEED;
                                }

                                // Candidate position for this step. The sprite is moved there so
                                // that the re-read collision bounds describe where the creature
                                // would be; mPosition advances only if no probe fails.
                                Microsoft.Xna.Framework.Vector2 newPosition = mPosition + mVelocity * elapsedFrames;
                                mSprite.SetPosition(newPosition);
                                enemyCollider = GetWorldCollisionBounds();

                                RectangleF enemyRect = enemyCollider.CreateBoundingRect();
                                bool collisionFound = false;

                                // Probes sit past the leading edge of the candidate bounds by one
                                // more step of velocity, one unit either side of mPosition.Y. On a
                                // ceiling the step stops if the point at Y+1 is solid or the point
                                // at Y-1 is open, where the ceiling runs out.
                                if (mIsOnCeiling)
                                {
                                    if (mFacing == THFacingDirs.Right)
                                    {
                                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Right + mVelocity.X, mPosition.Y + 1) ||
                                            DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Right + mVelocity.X, mPosition.Y - 1))
                                        {
                                            collisionFound = true;
                                            EnterIdle(IDLE_FRAMES);
                                        }
                                    }
                                    else if (mFacing == THFacingDirs.Left)
                                    {
                                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Left + mVelocity.X, mPosition.Y + 1) ||
                                            DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Left + mVelocity.X, mPosition.Y - 1))
                                        {
                                            collisionFound = true;
                                            EnterIdle(IDLE_FRAMES);
                                        }
                                    }
                                }
                                else
                                {
                                    // On a floor the roles swap: the step stops if the point at
                                    // Y-1 is solid or the point at Y+1 is open, such as a ledge
                                    // with no tile beneath.
                                    if (mFacing == THFacingDirs.Right)
                                    {
                                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Right + mVelocity.X, mPosition.Y - 1) ||
                                            DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Right + mVelocity.X, mPosition.Y + 1))
                                        {
                                            collisionFound = true;
                                            EnterIdle(IDLE_FRAMES);
                                        }
                                    }
                                    else if (mFacing == THFacingDirs.Left)
                                    {
                                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Left + mVelocity.X, mPosition.Y - 1) ||
                                            DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(enemyRect.Left + mVelocity.X, mPosition.Y + 1))
                                        {
                                            collisionFound = true;
                                            EnterIdle(IDLE_FRAMES);
                                        }
                                    }
                                }

                                // A blocked step leaves mPosition unchanged; the creature is
                                // already idling and turns when the idle ends.
                                if (!collisionFound)
                                {
                                    mPosition = newPosition;
                                }

                                // The patrol timer runs even on a blocked step, so an expired
                                // patrol can call EnterIdle a second time in the same frame.
                                mPatrolFrames -= elapsedFrames;
                                if (mPatrolFrames <= 0.0f)
                                {
                                    mPatrolFrames = 0;
                                    EnterIdle(IDLE_FRAMES);
                                }
                            }
                        }
                        break;
                    case THMograState.FALL:
                        {
                            // Gravity accumulates per elapsed frame; at 0.75 per frame the cap of
                            // 5 is reached after about 7 frames from rest.
                            mVelocity.Y += GRAVITY * elapsedFrames;
                            if (mVelocity.Y > 5.0f)
                            {
                                mVelocity.Y = 5.0f;
                            }

                            THCollidable localCollider = GetLocalCollisionBounds();

                            THCollisionResults collisionResults;
                            // The tile map group resolves the move. This class does not reset
                            // mVelocity.X on entering FALL, so a creature knocked off mid-walk
                            // keeps its ±2 drift while it falls.
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                localCollider.CreateBoundingRect(), mVelocity, elapsedFrames, false, out collisionResults);

                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;

                            // The first floor contact ends the fall, and the creature starts a
                            // fresh walk with a full patrol timer.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                GetAdditionalSound("Land").Play();
                                EnterWalk();
                            }
                        }
                        break;
                }

                // The art is flipped vertically while on the ceiling and horizontally when facing
                // right, which covers all four combinations.
                if (mIsOnCeiling)
                {
                    if (mFacing == THFacingDirs.Right)
                    {
                        mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally | Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically);
                    }
                    else
                    {
                        mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically);
                    }
                }
                else
                {
                    if (mFacing == THFacingDirs.Right)
                    {
                        mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                    }
                }
            }
            // The base update runs every frame, even when the creature is dead, paused or stunned.
            base.UpdateInternal(elapsedFrames);
        }

        #endregion
    }

    #endregion
}
