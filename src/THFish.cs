/*
 * Moves a fish NPC in bursts around its spawn point. It coasts under drag; once slow enough it
 * picks a target, turns if the target is behind it, and then strokes toward it. The constructor
 * records the spawn point, builds a 432 by 96 swim rectangle centered on it, gives a random
 * horizontal start velocity and picks a first target. Each update applies drag, ticks the target
 * timer, runs the DRIFT, TURN or STROKE state, caps speed at MAX_SPEED and moves the fish.
 * UpdateTargetPosition sets mTargetPosition, which Stroke turns into the unit direction used while
 * stroking.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// A simple fish that remains bound in a certain point.
    /// </summary>
    [THFactory(typeof(THFish))]
    class THFish : THNPC
    {
        private enum THFishState
        {
            DRIFT,
            STROKE,
            TURN,
        };

        // How much room the fish have to swim
        private const float SWIM_REGION_WIDTH = 432.0f;
        private const float SWIM_REGION_HEIGHT = 96.0f;
        /// <summary>
        /// MAX_SPEED caps all movement. MIN_SPEED is the speed that drift must fall below before
        /// the next stroke.
        /// </summary>
        internal const float MAX_SPEED = 1.25f; // px/frame ~75 px/sec
        internal const float MIN_SPEED = 0.50f;
        /// <summary>
        /// Drag removes 1.25 percent of velocity per frame. From 1.25, speed falls below 0.5 after
        /// about 73 frames.
        /// </summary>
        private const float DRAG = 0.0125f;
        private const float ACCELERATION = 0.025f;
        private const float TARGET_UPDATE_FRAMES = 900.0f; // Frames
        private const float TARGET_RADIUS = 32.0f; // Distance from center

        private THFishState mState;
        private Vector2 mOriginalPosition;
        /// <summary>
        /// Point the next stroke heads for, chosen by UpdateTargetPosition.
        /// </summary>
        private Vector2 mTargetPosition;
        /// <summary>
        /// Unit vector toward mTargetPosition, fixed when a stroke begins and not updated during
        /// the stroke.
        /// </summary>
        private Vector2 mTargetDirection;
        /// <summary>
        /// Frames until a new target may be picked while inside the swim rectangle. Each pick
        /// resets it to 450 to 900 frames.
        /// </summary>
        private float mTargetUpdateFrames;
        private RectangleF mSwimBounds;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THFish", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content,
                                   THMapObject mapObject, THNPCData npcData,
                                   Vector2 position, bool flipH, bool flipV)
        {
            return new THFish(content, npcData, position, mapObject);
        }

        public THFish(Microsoft.Xna.Framework.Content.ContentManager content, 
                      THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mOriginalPosition = position;
            // For a spawn at (1000, 500), this gives left 784, top 452, width 432 and height 96.
            mSwimBounds = new RectangleF(position.X - SWIM_REGION_WIDTH * 0.5f, position.Y - SWIM_REGION_HEIGHT * 0.5f, 
                                         SWIM_REGION_WIDTH, SWIM_REGION_HEIGHT);
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mState = THFishState.DRIFT;
            // Start speed is up to MAX_SPEED in either direction, so the first drift lasts until
            // drag brings it below MIN_SPEED. Facing follows the sign, with zero counting as
            // right.
            mVelocity.X = mRandom.NextFloat(-MAX_SPEED, MAX_SPEED);
            if (mVelocity.X >= 0.0f)
                mFacing = THFacingDirs.Right;
            else
                mFacing = THFacingDirs.Left;
            mSprite.SetPosition(position);
            UpdateTargetPosition(false);
        }

        private void UpdateTargetPosition(bool alternateDirection)
        {
            if (alternateDirection)
            {
                // If we're closer to the left edge of our swim bounds, swim to the right and vice versa.
                if (mPosition.X > mOriginalPosition.X)
                {
                    // With spawn X at 1000 and the fish right of it, the target X falls between
                    // 784 and 870.4, which is 129.6 to 216 pixels left of spawn. The mirrored
                    // branch picks 1129.6 to 1216.
                    mTargetPosition.X = mOriginalPosition.X + mRandom.NextFloat(-SWIM_REGION_WIDTH * 0.3f, -SWIM_REGION_WIDTH * 0.5f);
                }
                else
                {
                    mTargetPosition.X = mOriginalPosition.X + mRandom.NextFloat(SWIM_REGION_WIDTH * 0.3f, SWIM_REGION_WIDTH * 0.5f);
                }
            }
            else
            {
                mTargetPosition.X = mRandom.NextFloat(mSwimBounds.Left, mSwimBounds.Right);
            }
            // The Y coordinate lies inside the rectangle's vertical span in both modes.
            mTargetPosition.Y = mRandom.NextFloat(mSwimBounds.Top, mSwimBounds.Bottom);

            mTargetUpdateFrames = mRandom.NextFloat(TARGET_UPDATE_FRAMES * 0.5f, TARGET_UPDATE_FRAMES);
        }

        /// <summary>
        /// Stroke and Wiggle are chosen with equal odds. Both restart, and the stroke lasts until
        /// that animation finishes.
        /// </summary>
        private void Stroke()
        {
            // Set sprite type
            if (mRandom.NextFloat() < 0.5f)
                mSprite.PlayAnimation("Stroke", true);
            else
                mSprite.PlayAnimation("Wiggle", true);
            mState = THFishState.STROKE;

            Vector2 targetOffset = mTargetPosition - mPosition;

            float distance = targetOffset.Length();

            // A zero distance keeps the previous mTargetDirection and avoids dividing by zero.
            if (distance > 0.0f)
            {
                mTargetDirection = targetOffset / distance;

                targetOffset = targetOffset / distance;
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Drag scales velocity by 1 - 0.0125 × elapsedFrames on every live, unpaused update,
            // before the state logic runs.
            if (mIsAlive && !mPaused)
            {
                // Drag
                mVelocity -= mVelocity * DRAG * elapsedFrames;

                // Tick target timer
                mTargetUpdateFrames -= elapsedFrames;

                switch (mState)
                {
                    // Nothing is decided until drag has slowed the fish below MIN_SPEED, which
                    // spaces the strokes apart.
                    case THFishState.DRIFT:
                        // Still lowering, do nothing
                        if (mVelocity.Length() < MIN_SPEED)
                        {
                            // If we're out of our swim bounds, swim towards the side of the bounds closest to our origin.
                            if (!mSwimBounds.Contains(mPosition))
                            {
                                // Outside the rectangle, a target on the spawn's far side is
                                // picked at once, ignoring the timer. Inside, a new target is only
                                // picked after the timer runs out, so one target can be reused for
                                // several strokes.
                                UpdateTargetPosition(true);
                            }
                            else if (mTargetUpdateFrames <= 0.0f)
                            {
                                UpdateTargetPosition(false);
                            }

                            // A target on the side the fish is not facing needs a turn first. A
                            // target at exactly the fish's X counts as right.
                            if (mTargetPosition.X < mPosition.X)
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mSprite.PlayAnimation("Turn", true);
                                    mState = THFishState.TURN;
                                }
                                else
                                {
                                    Stroke();
                                }
                            }
                            else
                            {
                                if (mFacing == THFacingDirs.Left)
                                {
                                    mSprite.PlayAnimation("Turn", true);
                                    mState = THFishState.TURN;
                                }
                                else
                                {
                                    Stroke();
                                }
                            }
                        }
                        break;
                    case THFishState.TURN:
                        // Facing is flipped only once the Turn animation finishes, and then the
                        // stroke starts.
                        if (mSprite.IsFinished())
                        {
                            if (mFacing == THFacingDirs.Left)
                                SetFacing(THFacingDirs.Right);
                            else
                                SetFacing(THFacingDirs.Left);

                            Stroke();
                        }
                        break;
                    case THFishState.STROKE:
                        // Adds 0.025 pixels per frame on each frame toward the target, for as long
                        // as the stroke animation plays.
                        Vector2 strokeVelocity = mTargetDirection * THFish.ACCELERATION;
                        mVelocity += strokeVelocity * elapsedFrames;
                        if (mSprite.IsFinished())
                        {
                            mState = THFishState.DRIFT;
                        }
                        break;
                }

                // Speed is rescaled to 1.25 while keeping its direction. The zero check avoids
                // dividing by zero.
                if (mVelocity != Vector2.Zero)
                {
                    float currentSpeed = mVelocity.Length();
                    if (currentSpeed > MAX_SPEED)
                    {
                        mVelocity /= currentSpeed;
                        mVelocity *= MAX_SPEED;
                    }
                }

                // Update position
                mPosition += mVelocity * elapsedFrames;

                // Set visuals
                mSprite.SetFacing(mFacing);
            }

            // The base update runs even when the fish is dead or paused.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
