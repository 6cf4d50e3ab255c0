/*
 * Drives a small enemy that paces along the ground, leaps at the hero when close, and clings to
 * the hero while dealing periodic leech damage. UpdateInternal switches on mState: IDLE walks and
 * starts JUMP once the hero is within ATTACK_RANGE; JUMP applies gravity and collision physics and
 * either lands back in IDLE or, with mTryToLeech set and its bounds overlapping the hero's,
 * attaches as LEECH. OnRoomExit detaches a leeching furglot by launching a jump toward the room
 * centre with leeching disabled. Drawing happens only in the post-foreground pass.
 */
using System;

namespace WelveRex
{
    /// <summary>
    /// The attribute names this type for THFactory; AddToFactory separately stores Create under the
    /// key "Furglot".
    /// </summary>
    [THFactory(typeof(THFurglot))]
    class THFurglot : THNPC
    {
        #region Type Declarations

        public enum FurglotMovingDirs
        {
            Right,
            Left,
        }

        #endregion

        /// <summary>
        /// States for the furglot.
        /// </summary>
        enum FurglotState
        {
            /// <summary>
            /// IDLE is the first member, so the unassigned mState starts as IDLE.
            /// </summary>
            IDLE,
            JUMP,
            LEECH,
        }

        // The furglots state
        FurglotState mState;

        // Constants
        const float ATTACK_RANGE = 96.0f;
        const float IDLE_SPEED = 1.0f;
        const float JUMPING_SPEED = 4.0f;
        const float JUMP_HEIGHT = 32.0f;
        /// <summary>
        /// JUMP_HEIGHT and JUMP_TIME define the launch speed and gravity worked out in the
        /// constructor.
        /// </summary>
        const float JUMP_TIME = 12.0f;
        /// <summary>
        /// Distance in pixels from the hero's collision centre at which a leeching furglot sits.
        /// </summary>
        const float LEECH_RADIUS = 7.0f;
        /// <summary>
        /// Frames between leech bites.
        /// </summary>
        const float LEECH_PERIOD = 5.0f;

        /// <summary>
        /// True from launch until vertical velocity turns positive; lets JUMP detect the apex once.
        /// </summary>
        bool mRising;
        float mJumpVelocity;
        float mGravity;
        /// <summary>
        /// Fixed offset from the hero's centre while leeching, LEECH_RADIUS long.
        /// </summary>
        Microsoft.Xna.Framework.Vector2 mLeechOffset;
        /// <summary>
        /// Carries the leftover frames from one bite to the next.
        /// </summary>
        float mLeechFrames;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("Furglot", Create);
        }

        public static THNPC Create(
            Microsoft.Xna.Framework.Content.ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Microsoft.Xna.Framework.Vector2 position,
            bool flipH,
            bool flipV)
        {
            // mapObject, flipH and flipV are ignored, and the constructor starts the furglot
            // moving right.
            return new THFurglot(content, npcData, position);
        }

        /// <summary>
        /// The direction this enemy moving
        /// </summary>
        public FurglotMovingDirs mMovingDir = FurglotMovingDirs.Left;

        /// <summary>
        /// Cleared when OnRoomExit ends a leech, so that escape jump cannot reattach; every attack
        /// jump from IDLE sets it again.
        /// </summary>
        bool mTryToLeech = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="content">The content for this NPC.</param>
        /// <param name="npcData">Data for this NPC.</param>
        /// <param name="position">Position for this NPC.</param>
        public THFurglot(Microsoft.Xna.Framework.Content.ContentManager content,
            THNPCData npcData, Microsoft.Xna.Framework.Vector2 position)
            : base(content, npcData, position, null)
        {
            // Default state.
            mSprite.PlayAnimation("FurglotIdle", true);
            // Overrides the Left default the field is declared with.
            mMovingDir = FurglotMovingDirs.Right;
            mVelocity.X = IDLE_SPEED;

            // The position gets offset by th sprites offset.
            mSprite.SetPosition(position);

            // With JUMP_HEIGHT 32 and JUMP_TIME 12 this gives -5.33 px per frame upward and 0.444
            // px per frame squared of gravity, the pair for which a launch slows to zero after 12
            // frames at about 32 px of height.
            mJumpVelocity = -2.0f * JUMP_HEIGHT / JUMP_TIME;
            mGravity = 2.0f * JUMP_HEIGHT / (JUMP_TIME * JUMP_TIME);

        }

        /// <summary>
        /// Called when this object exits a room.
        /// </summary>
        /// <param name="room">The room being exited.</param>
        public override void OnRoomExit(THRoom room)
        {
            // Only a leeching furglot reacts; in any other state it exits the room normally.
            if (mState == FurglotState.LEECH)
            {
                // Jump away if hero leaves room.
                mSprite.SetAngle(0.0f);
                mState = FurglotState.JUMP;
                mRising = true;
                mVelocity.Y = mJumpVelocity;

                mVelocity.Y = mJumpVelocity;
                mSprite.PlayAnimation("FurglotJump", true);
                GetAdditionalSound("Roar2").Play();

                // Jumps toward the horizontal centre of the room's pixel bounds; a furglot at or
                // right of that centre goes left.
                if (room.GetPixelBounds().Center.X > mPosition.X)
                {   
                    mVelocity.X = JUMPING_SPEED;
                    mMovingDir = FurglotMovingDirs.Right;
                }
                else
                {
                    mVelocity.X = -JUMPING_SPEED;
                    mMovingDir = FurglotMovingDirs.Left;
                }

                mTryToLeech = false;
            }

            // Normal behavior.
            base.OnRoomExit(room);
        }

        /// <summary>
        /// Update this enemy.
        /// </summary>
        /// <param name="elapsedFrames">The elapsed frames.</param>
        protected override void UpdateInternal(float elapsedFrames)
        {
            // Don't update stuff that's done.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
            {
                switch (mState)
                {
                    // Idle movement has no collision physics; only the edge checks below turn it
                    // around.
                    case FurglotState.IDLE:
                        // Move along the ground.
                        mPosition += mVelocity * elapsedFrames;

                        // Attack if the hero is close.
                        Microsoft.Xna.Framework.Vector2 heroDist = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
                        // Measures between the hero's position and the furglot's rather than their
                        // collision centres; for example, a hero 60 px left and 70 px off
                        // vertically is about 92 px away and triggers the leap.
                        if (heroDist.Length() <= ATTACK_RANGE)
                        {
                            // Attack.
                            if (DalviLin.GetGameplay().GetHero().GetPosition().X < mPosition.X)
                            {
                                mVelocity.X = -JUMPING_SPEED;
                                mMovingDir = FurglotMovingDirs.Left;
                            }
                            else
                            {
                                mVelocity.X = JUMPING_SPEED;
                                mMovingDir = FurglotMovingDirs.Right;
                            }
                            mVelocity.Y = mJumpVelocity;
                            mSprite.PlayAnimation("FurglotJump", true);
                            GetAdditionalSound("Roar2").Play();

                            // Set state.
                            mState = FurglotState.JUMP;
                            // Each attack jump may leech again, undoing the clear made by
                            // OnRoomExit.
                            mTryToLeech = true;
                            mRising = true;
                        }
                        else
                        {
                            // Go a different direction if we are at the end of our walk path.
                            RectangleF bounds = GetWorldCollisionBounds().CreateBoundingRect();
                            // Turns around when the leading edge meets a wall one pixel above
                            // mPosition.Y or has no ground one pixel below; the probe sits at the
                            // edge itself, with no velocity lookahead.
                            if (mMovingDir == FurglotMovingDirs.Right)
                            {
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    bounds.Right, mPosition.Y - 1) ||
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    bounds.Right, mPosition.Y + 1))
                                {
                                    mVelocity.X = -IDLE_SPEED;
                                    mMovingDir = FurglotMovingDirs.Left;
                                }
                            }
                            else if (mMovingDir == FurglotMovingDirs.Left)
                            {
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    bounds.Left, mPosition.Y - 1) ||
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    bounds.Left, mPosition.Y + 1))
                                {
                                    mVelocity.X = IDLE_SPEED;
                                    mMovingDir = FurglotMovingDirs.Right;
                                }
                            }
                        }
                        break;
                    case FurglotState.JUMP:
                        // Update apex.
                        if (mRising && mVelocity.Y > 0)
                        {
                            mRising = false;
                            mVelocity.Y = 0.0f;
                            if (!mSprite.IsPlaying("FurglotFall"))
                            {
                                mSprite.PlayAnimation("FurglotFall", true);
                            }
                        }

                        // Apply gravity.
                        mVelocity.Y += mGravity * elapsedFrames;
                        if (mVelocity.Y > 5.0f)
                        {
                            mVelocity.Y = 5.0f;
                        }

                        // Always jump at a pretty consistant rate.
                        if (mMovingDir == FurglotMovingDirs.Right)
                        {
                            // Horizontal speed is forced back every frame, so a side collision
                            // that zeroed it does not stop the jump on the next frame.
                            mVelocity.X = JUMPING_SPEED;
                        }
                        else
                        {
                            mVelocity.X = -JUMPING_SPEED;
                        }

                        // Apply physics.
                        THCollisionResults collisionResults;
                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                            mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity,
                            elapsedFrames, false, out collisionResults);
                        mPosition = collisionResults.mNewPosition;
                        mVelocity = collisionResults.mNewVelocity;

                        // Idle if on ground.
                        if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                        {
                            // mVelocity is left as the collision returned it, so idle walking
                            // keeps that speed until an edge turn sets IDLE_SPEED or a new attack
                            // starts.
                            mSprite.PlayAnimation("FurglotIdle", true);
                            mState = FurglotState.IDLE;
                        }

                        // See if we can leech onto the hero.
                        if (mTryToLeech)
                        {
                            // The leech check runs even on a landing frame, so touching the hero
                            // while landing still attaches.
                            float depth = 0.0f;
                            THCollisionResults hitResult = new THCollisionResults();
                            if (DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().ComputeDeepestCollision(
                                GetWorldCollisionBounds(), ref depth, ref hitResult))
                            {
                                mSprite.PlayAnimation("FurglotLeech", true);
                                mState = FurglotState.LEECH;
                                // Direction from the hero's centre to the furglot, normalized;
                                // Atan2(x, -y) gives 0 for offset (0, -1) and a quarter turn for
                                // offset (1, 0), so the sprite's angle follows the side of the
                                // hero it clings to.
                                mLeechOffset = mPosition - DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().mCenter;
                                mLeechOffset.Normalize();
                                float angle = (float)Math.Atan2(mLeechOffset.X, -mLeechOffset.Y);
                                mSprite.SetAngle(angle);
                                // Scaled to 7 px; the furglot then snaps to that point and stops
                                // moving.
                                mLeechOffset *= LEECH_RADIUS;
                                mPosition = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().mCenter
                                    + mLeechOffset;
                                mVelocity = Microsoft.Xna.Framework.Vector2.Zero;
                            }
                        }
                        break;
                    case FurglotState.LEECH:
                        // The position follows the hero every frame at the fixed offset, and no
                        // physics runs.
                        mPosition = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().mCenter + mLeechOffset;

                        // Take periodic bites out of the hero.
                        mLeechFrames += elapsedFrames;
                        if (mLeechFrames >= LEECH_PERIOD)
                        {
                            // Subtracting the period keeps the remainder: with elapsedFrames 2,
                            // bites land on the 3rd update (total 6, leaving 1) and the 5th (total
                            // 6 again). At most one bite happens per update.
                            mLeechFrames -= LEECH_PERIOD;
                            // Damage is the melee weapon's damage truncated to int; the roar plays
                            // only when LeechDamage reports something other than NONE.
                            if (DalviLin.GetGameplay().GetHero().LeechDamage((int)mNPCData.mMeleeWeapon.mDamage) != THDamageResult.NONE)
                            {
                                GetAdditionalSound("Roar1").Play();
                            }
                        }
                        break;
                }
            }

            // Regular update.
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Draw this NPC.
        /// </summary>
        /// <param name="spriteBatch">The sprite batch.</param>
        /// <param name="camera">The camera.</param>
        /// <param name="effect">The effect to draw with.</param>
        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera,
            Microsoft.Xna.Framework.Graphics.Effect effect)
        {
            // Don't draw in background draw pass.
        }

        /// <summary>
        /// Draw this NPC.
        /// </summary>
        /// <param name="spriteBatch">The sprite batch.</param>
        /// <param name="camera">The camera.</param>
        /// <param name="effect">The effect to draw with.</param>
        public override void DrawPostFG(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera,
            Microsoft.Xna.Framework.Graphics.Effect effect)
        {
            // Draws with the base routine only in this pass, since Draw is left empty.
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
