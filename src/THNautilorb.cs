/*
 * Drives a swimming NPC that drifts inside a 192-pixel square centred on its spawn point, pushed
 * along by strokes. Each update adds a small downward pull to its vertical velocity, sometimes
 * rerolls its vertical heading, moves it through room collision, and reverses a heading when it
 * hits a wall or leaves the square. Stroke turns the headings into velocity and is called only
 * when one of those events happens. Between strokes, velocity changes only through the pull and
 * the collision response. Knockback takes priority over this movement.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using WelveRex;

namespace WelveRex
{
    [THFactory(typeof(THNautilorb))]
    class THNautilorb : THNPC
    {
        #region Initialization
        private enum THNautilorbXMovingDir
        {
            LEFT, RIGHT
        }
        private enum THNautilorbYMovingDir
        {
            UP, DOWN, STRAIGHT
        }

        /// <summary>
        /// Per-stroke speeds: horizontal is always ±1, and vertical is ±0.5 or 0. Vertical velocity
        /// is then clamped to ±1 on every frame.
        /// </summary>
        const float STROKE_SPEED = 1;
        const float MAX_X_VEL = 1;
        const float MIN_X_VEL = -1;
        const float MAX_Y_VEL = 1;
        const float MIN_Y_VEL = -1;
        const float VERTICAL_SPEED = 0.5f;
        /// <summary>
        /// Downward acceleration per frame. After an upward stroke of -0.5, about 0.5 / 0.0075 ≈ 67
        /// frames pass before vertical velocity reaches zero.
        /// </summary>
        const float GRAVITY = 0.0075f;
        /// <summary>
        /// Half-width of the square movement area around the spawn point.
        /// </summary>
        const float BOUNDS_EXTENTS = 96;
        const float STROKE_CHANCE = 0.5f;
        /// <summary>
        /// Frames between rolls for a new vertical heading. The counter starts at 0, so the first
        /// active update rolls immediately.
        /// </summary>
        const float DIRECTION_CHANGE_INTERVAL = 45;
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THNautilorb", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THNautilorb(content, npcData, position, flipH);
        }
        #endregion


        #region Variables
        /// <summary>
        /// Headings chosen by the update and turned into velocity by Stroke; mYDirChangeFrames
        /// counts down to the next heading roll.
        /// </summary>
        THNautilorbYMovingDir mYMovingDir = THNautilorbYMovingDir.STRAIGHT;
        THNautilorbXMovingDir mXMovingDir;
        float mYDirChangeFrames;
        RectangleF mMovementBounds;
        #endregion



        public THNautilorb(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);

            mPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;
            mMovementBounds = new RectangleF(position.X - BOUNDS_EXTENTS, position.Y - BOUNDS_EXTENTS, BOUNDS_EXTENTS * 2, BOUNDS_EXTENTS * 2);
            // flipH sets only the initial horizontal heading; the sprite flip is applied on the
            // first stroke.
            if (flipH == true)
            {
                mXMovingDir = THNautilorbXMovingDir.LEFT;
            }
            else
            {
                mXMovingDir = THNautilorbXMovingDir.RIGHT;
            }
            mYMovingDir = THNautilorbYMovingDir.STRAIGHT;
            mFacing = THFacingDirs.Right;
        }

        /// <summary>
        /// Converts the current headings into velocity and flips the sprite for leftward motion. It
        /// gives -0.5 vertical for UP, +0.5 for DOWN and 0 for STRAIGHT.
        /// </summary>
        internal void Stroke()
        {
            switch (mXMovingDir)
            {
                case THNautilorbXMovingDir.LEFT:
                    {
                        mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                        mVelocity.X = -STROKE_SPEED;
                        break;
                    }
                case THNautilorbXMovingDir.RIGHT:
                    {
                        mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                        mVelocity.X = STROKE_SPEED;
                        break;
                    }
            }
            switch (mYMovingDir)
            {
                case THNautilorbYMovingDir.UP:
                    {
                        mVelocity.Y = -VERTICAL_SPEED;
                        break;
                    }
                case THNautilorbYMovingDir.DOWN:
                    {
                        mVelocity.Y = VERTICAL_SPEED;
                        break;
                    }
                case THNautilorbYMovingDir.STRAIGHT:
                    {
                        mVelocity.Y = 0;
                        break;
                    }
            }
        }
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback == true)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {                                        
                    // Gravity is added before the clamp, so vertical speed never exceeds 1 in
                    // either direction.
                    mVelocity.Y += GRAVITY * elapsedFrames;
                    mVelocity.Y = MathHelper.Clamp(mVelocity.Y, MIN_Y_VEL, MAX_Y_VEL);
                    bool hit = false;
                    mYDirChangeFrames -= elapsedFrames;
                    if (mYDirChangeFrames <= 0)
                    {
                        // Half of the rolls, and only while X is strictly inside the movement
                        // square, pick UP, DOWN or STRAIGHT uniformly through Next(0, 3) and force
                        // a stroke. The countdown resets to 45 whether or not the roll succeeds.
                        if (mRandom.NextDouble() < STROKE_CHANCE && mPosition.X > mMovementBounds.X && mPosition.X < mMovementBounds.Right)
                        {
                            mYMovingDir = (THNautilorbYMovingDir)mRandom.Next(0, 3);
                            hit = true;
                        }
                        mYDirChangeFrames = DIRECTION_CHANGE_INTERVAL;
                    }
                    THCollidable localCollidable = GetLocalCollisionBounds();
                    THCollisionResults results;

                    // Room collision returns the resolved position and velocity, which replace the
                    // current ones.
                    bool collided = THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(),
                        mPosition, localCollidable, mVelocity, elapsedFrames, false, out results);
                    mPosition = results.mNewPosition;
                    mVelocity = results.mNewVelocity;
                    if (collided == true)
                    {
                        // A horizontal heading flips only when the blocked side matches it, and
                        // likewise vertically for top and bottom; each flip triggers a stroke.
                        if ((results.mCollisionDirs & THCollisionDirs.Left) != 0 &&  mXMovingDir == THNautilorbXMovingDir.LEFT)
                        {
                            mXMovingDir = THNautilorbXMovingDir.RIGHT;
                            hit = true;
                        }
                        else if ((results.mCollisionDirs & THCollisionDirs.Right) != 0 && mXMovingDir == THNautilorbXMovingDir.RIGHT)
                        {
                            mXMovingDir = THNautilorbXMovingDir.LEFT;
                            hit = true;
                        }
                        if ((results.mCollisionDirs & THCollisionDirs.Top) != 0 && mYMovingDir == THNautilorbYMovingDir.UP)
                        {
                            mYMovingDir = THNautilorbYMovingDir.DOWN;
                            hit = true;
                        }
                        else if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0 && mYMovingDir == THNautilorbYMovingDir.DOWN)
                        {
                            mYMovingDir = THNautilorbYMovingDir.UP;
                            hit = true;
                        }
                    }
                    else
                    {

                        // Bounds are checked only on frames without a room collision. Leaving the
                        // square vertically forces a heading back toward it and delays the next
                        // random roll by a full interval. Leaving it horizontally reverses the X
                        // heading.
                        if (mPosition.Y > mMovementBounds.Bottom)
                        {
                            mYMovingDir = THNautilorbYMovingDir.UP;
                            hit = true;
                            mYDirChangeFrames = DIRECTION_CHANGE_INTERVAL;
                        }
                        else if (mPosition.Y < mMovementBounds.Top)
                        {
                            mYMovingDir = THNautilorbYMovingDir.DOWN;
                            hit = true;
                            mYDirChangeFrames = DIRECTION_CHANGE_INTERVAL;
                        }
                        if (mPosition.X < mMovementBounds.X)
                        {
                            mXMovingDir = THNautilorbXMovingDir.RIGHT;
                            hit = true;
                        }
                        else if (mPosition.X > mMovementBounds.Right)
                        {
                            mXMovingDir = THNautilorbXMovingDir.LEFT;
                            hit = true;
                        }
                    }

                    // All triggers in one frame collapse into a single stroke that uses the final
                    // headings.
                    if (hit == true)
                    {
                        Stroke();
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
