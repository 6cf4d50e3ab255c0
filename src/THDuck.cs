/*
 * Drives a duck NPC through three states: it idles in place, swims a short way in alternating
 * directions, and takes off once the hero comes within vision range. The constructor starts the
 * call and change timers and enters idle. Each UpdateInternal checks for the hero, counts down the
 * call timer, runs the current state, mirrors the sprite to match the moving direction, and then
 * calls the base update. Idle and swim alternate through EnterIdle and EnterSwim. Once flying, the
 * duck stays in FLY until its collision bounds leave the room, which clears mIsAlive.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// A simple duck.
    /// </summary>
    [THFactory(typeof(THDuck))]
    class THDuck : THNPC
    {
        private enum DuckMovingDirs
        {
            Left = 1,
            Right = 3,
        };

        private enum THDuckState
        {
            SWIM,
            IDLE,
            FLY
        };

        ContentManager mContent;

        private THDuckState mState = THDuckState.IDLE;
        /// <summary>
        /// Direction the duck swims and faces. IDLE flips it before each swim, so successive swims
        /// go opposite ways.
        /// </summary>
        private THFacingDirs mMovingDir = THFacingDirs.Right;
        /// <summary>
        /// Countdown in frames until idle turns into a swim. EnterIdle resets it to a random value
        /// below IDLE_FRAMES.
        /// </summary>
        private float mIdleFrames = IDLE_FRAMES;

        private const float FLY_SPEED = 4.0f; // px/frame
        private const float IDLE_SPEED = 0.5f;
        private const float IDLE_FRAMES = 60.0f; // frames
        private const float VISION_RANGE = 96.0f;
        private const float ACCELERATION = 0.10f;
        private const float MIN_CALL_FRAMES = 300.0f;
        private const float MAX_CALL_FRAMES = 900.0f;
        private const float MIN_CHANGE_FRAMES = 120.0f;
        private const float MAX_CHANGE_FRAMES = 600.0f;
        /// <summary>
        /// Unit direction of the flight, set once when the hero is spotted. FLY uses it both for
        /// acceleration and for the speed cap.
        /// </summary>
        private Vector2 mFlyDir;
        /// <summary>
        /// Frames left in the current swim before the duck stops and idles, drawn from 120 to 600
        /// for each swim.
        /// </summary>
        private float mChangeFrames;
        /// <summary>
        /// Frames until the next call sound, drawn from 300 to 900. It only counts down while the
        /// duck is not flying.
        /// </summary>
        private float mCallFrames;

        /// <summary>
        /// Registers Create under the key "THDuck" so the NPC factory can build ducks by name.
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THDuck", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
                                   Vector2 position, bool flipH, bool flipV)
        {
            // The map object and flipV are not passed on to the constructor.
            return new THDuck(content, npcData, position, flipH);
        }

        public THDuck(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            mContent = content;

            mSprite.PlayAnimation("Swim", true);
            mSprite.SetPosition(position);

            // Both timers start at random values, so ducks placed together do not call or stop in
            // step.
            mCallFrames = mRandom.NextFloat(MIN_CALL_FRAMES, MAX_CALL_FRAMES);
            mChangeFrames = mRandom.NextFloat(MIN_CHANGE_FRAMES, MAX_CHANGE_FRAMES);
            // EnterIdle also sets a random idle time, so the first swim begins after 0 to 60
            // frames.
            EnterIdle();
        }

        private void EnterIdle()
        {
            mSprite.PlayAnimation("Swim", false);
            mState = THDuckState.IDLE;
            // A random idle length from 0 to 60 frames. The swim that follows reverses direction.
            mIdleFrames = mRandom.NextFloat(0.0f, IDLE_FRAMES);
        }

        private void EnterSwim()
        {
            mSprite.PlayAnimation("Swim", false);
            mState = THDuckState.SWIM;
            // Each swim gets a fresh length of 120 to 600 frames, after which SWIM calls
            // EnterIdle.
            mChangeFrames = mRandom.NextFloat(MIN_CHANGE_FRAMES, MAX_CHANGE_FRAMES);
        }

        private void EnterFly()
        {
            // TakeOff is restarted and Fly is queued to play after it.
            mSprite.PlayAnimation("TakeOff", true);
            mSprite.QueueAnimation("Fly", 0);
            mState = THDuckState.FLY;

            // Play a splash
            PlayAdditionalSound("Splash", mPosition);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mIsDying && !mPaused)
            {
                // Hero detection only runs on the water. Once flying, the duck no longer reacts to
                // the hero.
                if (mState != THDuckState.FLY)
                {
                    THCollidable wb = GetWorldCollisionBounds();

                    THCharacter hero = DalviLin.GetGameplay().GetHero();
                    Vector2 heroDelta = Vector2.Zero;
                    if (hero != null)
                    {
                        // Detect hero
                        heroDelta = hero.GetWorldHurtBounds().mCenter - mPosition;

                        // Takes off when the center of the hero's hurt bounds is within 96 pixels
                        // of the duck's position.
                        if (heroDelta.Length() <= VISION_RANGE)
                        {
                            // Velocity is zeroed so the flight's acceleration starts from rest.
                            mVelocity = Vector2.Zero;
                            // Normalizing (1, 1) gives about (0.707, 0.707), and flipping Y makes
                            // it (0.707, -0.707), up and to the right, since negative Y is upward
                            // on screen. With the hero at or right of the duck, X is flipped as
                            // well, giving (-0.707, -0.707). Either way the duck takes off
                            // diagonally upward, away from the hero's side.
                            mFlyDir = Vector2.One;
                            mFlyDir.Normalize();
                            mFlyDir.Y *= -1.0f;
                            if (heroDelta.X >= 0.0f)
                            {
                                mFlyDir.X *= -1.0f;
                                mMovingDir = THFacingDirs.Left;
                            }
                            else
                                mMovingDir = THFacingDirs.Right;

                            EnterFly();
                        }
                    }
                }

                // Updates
                if (mState != THDuckState.FLY)
                {
                    // The duck only calls while on the water. The timer is rerolled to 300 to 900
                    // frames each time it fires.
                    mCallFrames = mCallFrames - elapsedFrames;
                    if (mCallFrames <= 0.0f)
                    {
                        mCallFrames = mRandom.NextFloat(MIN_CALL_FRAMES, MAX_CALL_FRAMES);

                        // Play call sound
                        PlayAdditionalSound("Call", mPosition);
                    }
                }

                switch (mState)
                {
                    // Sets a constant 0.5 pixels per frame in the moving direction. The tile
                    // collision below may change it.
                    case THDuckState.SWIM:
                        // Set velocity
                        if (mMovingDir == THFacingDirs.Left)
                            mVelocity.X = -IDLE_SPEED;
                        else
                            mVelocity.X = IDLE_SPEED;

                        // Make sure not colliding left or right
                        THCollisionResults collisionResults;
                        RectangleF lcb = GetLocalCollisionBounds().CreateBoundingRect();

                        // Tile-map collision moves the duck and returns the corrected position and
                        // velocity, along with which sides were hit.
                        bool collision = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                             mPosition, lcb, mVelocity, elapsedFrames, false,
                                                                             false, out collisionResults);

                        mPosition = collisionResults.mNewPosition;
                        mVelocity = collisionResults.mNewVelocity;

                        RectangleF wcb = GetWorldCollisionBounds().CreateBoundingRect();
                        // Only a hit on the side the duck is heading toward ends the swim early.
                        // The idle that follows reverses direction, so the duck swims back away
                        // from the wall.
                        if (mMovingDir == THFacingDirs.Right)
                        {
                            if (collision && ((collisionResults.mCollisionDirs & THCollisionDirs.Right) != 0))
                            {
                                EnterIdle();
                            }
                        }
                        else if (mMovingDir == THFacingDirs.Left)
                        {
                            if (collision && ((collisionResults.mCollisionDirs & THCollisionDirs.Left) != 0))
                            {
                                EnterIdle();
                            }
                        }

                        // Make sure not to go too far
                        mChangeFrames = mChangeFrames - elapsedFrames;
                        // The swim also ends when its time runs out, whether or not a wall was
                        // hit.
                        if (mChangeFrames <= 0.0f)
                        {
                            EnterIdle();
                        }
                        break;
                    case THDuckState.IDLE:
                        mIdleFrames = mIdleFrames - elapsedFrames;
                        // When idle time ends, the direction flips and a new swim begins.
                        if (mIdleFrames <= 0.0f)
                        {
                            // Swap direction
                            if (mMovingDir == THFacingDirs.Right)
                                mMovingDir = THFacingDirs.Left;
                            else
                                mMovingDir = THFacingDirs.Right;

                            EnterSwim();
                        }
                        break;
                    case THDuckState.FLY:
                        // Update position
                        mVelocity += mFlyDir * ACCELERATION * elapsedFrames;
                        if (mVelocity.Length() > FLY_SPEED)
                            mVelocity = mFlyDir * FLY_SPEED;
                        // Position moves by velocity scaled by elapsed frames. No tile collision
                        // is checked while flying.
                        mPosition += mVelocity * elapsedFrames;

                        // Flap sound, this is a teeny hacky
                        if (mSprite.IsNewFrame() && (mSprite as THSprite).GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            PlayAdditionalSound("Flap", mPosition);

                        // Check for dead
                        RectangleF roomBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();
                        // Once the sprite's collision rectangle no longer overlaps the room's
                        // pixel bounds, the duck is marked dead, which ends the flight.
                        if (!roomBounds.Intersects(mSprite.GetWorldCollisionBounds().CreateBoundingRect()))
                            mIsAlive = false;
                        break;
                    default:
                        break;
                }

                // Facing and horizontal flip follow mMovingDir on every active update. In flight
                // that is the direction set when the hero was spotted.
                if (mMovingDir == THFacingDirs.Left)
                {
                    SetFacing(THFacingDirs.Left);
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    SetFacing(THFacingDirs.Right);
                    mSprite.SetFlip(SpriteEffects.None);
                }
            }

            // The base update runs even when the duck is dead, dying or paused.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
