/*
 * Drives a ground bird that wanders, idles and takes flight when the hero comes close. A small
 * state machine holds IDLE, WALK and FLY. When an idle animation finishes, the bird either replays
 * a random idle or reverses direction into a walk, and a walk ends in idle at a wall or a gap. In
 * every frame outside FLY the hero's distance is checked; within range the bird commits to a
 * diagonal escape away from the hero, accelerates up to a top speed and is marked not alive once
 * it leaves the room. mMovingDir feeds both the walking velocity and the sprite flip at the end of
 * each update.
 */
using System;
using Microsoft.Xna;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THSnowcock))]
    internal class THSnowcock : THNPC
    {
        enum SnowcockMovingDirs
        {
            Left = 1,
            Right = 3
        }

        const float FLY_SPEED = 4.0f;
        const float IDLE_SPEED = 0.5f;
        const float VISION_RANGE = 96.0f;
        const float ACCELERATION = 0.1f;

        /// <summary>
        /// Starts as IDLE, matching the "Idle" animation the constructor plays.
        /// </summary>
        THSnowcockState mState = THSnowcockState.IDLE;
        ContentManager mContent;
        /// <summary>
        /// Direction for walking and for the sprite flip; each new walk from idle reverses it.
        /// </summary>
        THFacingDirs mMovingDir = THFacingDirs.Right;
        /// <summary>
        /// Unit direction of flight, set once when the bird takes off.
        /// </summary>
        Vector2 mFlyDir;

        enum THSnowcockState
        {
            WALK,
            IDLE,
            FLY
        }

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSnowcock", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THNPC ret = new THSnowcock(content, npcData, position, flipH);

            return ret;
        }

        public THSnowcock(ContentManager content, THNPCData npcData, Vector2 position, bool flipH) : base(content, npcData, position, null)
        {
            mContent = content;

            mSprite.PlayAnimation("Idle");

            mSprite.SetPosition(position);
        }

        private void EnterIdle()
        {
            // Next(3) returns 0, 1 or 2, so each idle animation is equally likely.
            switch (mRandom.Next(3))
            {
                case 0:
                    mSprite.PlayAnimation("Idle");
                    break;
                case 1:
                    mSprite.PlayAnimation("Peck");
                    break;
                case 2:
                    mSprite.PlayAnimation("Call");
                    break;
            }
            mState = THSnowcockState.IDLE;
        }

        private void EnterWalk()
        {
            mSprite.PlayAnimation("Walk");
            mState = THSnowcockState.WALK;
        }

        private void EnterFly()
        {
            mSprite.PlayAnimation("Fly");
            mState = THSnowcockState.FLY;
        }


        protected override void UpdateInternal(float elapsedFrames)
        {

            if (mIsAlive && !mIsDying && !mPaused)
            {

                // The hero check is skipped while flying, so the escape direction chosen at
                // takeoff never changes.
                if (mState != THSnowcockState.FLY)
                {

                    GetWorldCollisionBounds();

                    THCharacter hero = DalviLin.GetGameplay().GetHero();
     

                    Vector2 pos = Vector2.Zero;
                    Vector2 distanceToHero = Vector2.Zero;

                    // is the hero near

                    if (hero != null)
                    {
                        // Distance is measured from this bird's position to the centre of the
                        // hero's hurt bounds.
                        distanceToHero = hero.GetWorldHurtBounds().mCenter - mPosition;

                        if (distanceToHero.Length() <= VISION_RANGE)
                        {
                            // Velocity is zeroed so the flight accelerates from rest.
                            mVelocity = Vector2.Zero;
                            // Normalizing (1, 1) gives about (0.707, 0.707); negating Y then
                            // points it upward in screen space, a 45-degree climb.
                            mFlyDir = Vector2.One;
                            mFlyDir.Normalize();

                            mFlyDir.Y *= -1;

                            // A hero level with or to the right of the bird (X >= 0) sends it to
                            // the upper left; otherwise it flies to the upper right.
                            if (distanceToHero.X >= 0)
                            {
                                mFlyDir.X *= -1;
                                mMovingDir = THFacingDirs.Left;
                            }
                            else
                            {
                                mMovingDir = THFacingDirs.Right;
                            }

                            EnterFly();
                            
                        }

                    }
                }


                const float SPEED = 0.5f;

     

                switch (mState)
                {
                    default:
                        break;
                    // Walking sets only the horizontal velocity, then snaps the bird to the
                    // terrain and resolves tile collision, taking back the adjusted position and
                    // velocity.
                    case THSnowcockState.WALK:
                        if (mMovingDir == THFacingDirs.Left)
                        {
                            mVelocity.X = -SPEED;
                        }
                        else
                        {
                            mVelocity.X = SPEED;
                        }

                        int floorTileType;
                        RectangleF floorTileBounds;

                        bool hasFloor = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition,
                            GetLocalCollisionBounds().CreateBoundingRect(), true, true, out floorTileType, null);

           
                        THCollisionResults colResults;
                        bool hasWall = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                            GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, hasFloor, false, out colResults);

                        mPosition = colResults.mNewPosition;
                        mVelocity = colResults.mNewVelocity;

                        RectangleF CollisionBound = GetWorldCollisionBounds().CreateBoundingRect();

                        // The walk stops when the collision reports a wall on the leading side, or
                        // when the spot one pixel below the position at the leading edge of the
                        // collision bounds is a gap.
                        if (mMovingDir == THFacingDirs.Right)
                        {
                            if ((hasWall && (colResults.mCollisionDirs & THCollisionDirs.Right) != 0) 
                                || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(CollisionBound.Right, mPosition.Y + 1.0f))
                                EnterIdle();
                        }
                        else if (mMovingDir == THFacingDirs.Left)
                        {
                            if ((hasWall && (colResults.mCollisionDirs & THCollisionDirs.Left) != 0) 
                                || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(CollisionBound.Left, mPosition.Y + 1.0f))
                                EnterIdle();
                        }
                        break;


                    case THSnowcockState.IDLE:

                        // Once the current idle animation finishes, the bird either plays another
                        // random idle or turns around and walks, with even odds.
                        if (mSprite.IsFinished())
                        {
                            switch (mRandom.Next(2))
                            {
                                case 0:
                                    EnterIdle();
                                    break;
                                case 1:
                                    if (mMovingDir == THFacingDirs.Right)
                                    {
                                        mMovingDir = THFacingDirs.Left;
                                    }
                                    else
                                    {
                                        mMovingDir = THFacingDirs.Right;
                                    }
                                    EnterWalk();
                                    break;

                            }
                        }

                        else if (mSprite.IsNewFrame() && ((THSprite)mSprite).GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                        {
                            PlayAdditionalSound("Call", mPosition, 1.0f);
                        }


                        break;

                    case THSnowcockState.FLY:
                        {
                            // Speed grows by 0.1 per frame from rest, e.g. 1.0 after 10 frames; it
                            // reaches 4.0 at 40 frames and is then held there.
                            mVelocity += (mFlyDir * (ACCELERATION * elapsedFrames));

                            // The clamp resets the velocity to exactly FLY_SPEED along mFlyDir.
                            if (mVelocity.Length() > FLY_SPEED)
                                mVelocity = mFlyDir * FLY_SPEED;


                            mPosition = mPosition + (mVelocity * elapsedFrames);

                            if (mSprite.IsNewFrame() && ((THSprite)mSprite).GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            {
                                PlayAdditionalSound("Flap", mPosition, 1.0f);
                            }

                            RectangleF roomBound = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();

                            // Leaving the room's pixel bounds ends the bird by clearing mIsAlive,
                            // with no death sequence.
                            if (!roomBound.Intersects(mSprite.GetWorldCollisionBounds().CreateBoundingRect()))
                            {
                                mIsAlive = false;
                            }
                        }
                        break;


                }



                // Facing and flip follow mMovingDir in every state, so a bird fleeing to the left
                // shows the flipped sprite.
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


            // The base update runs even when the bird is dead, dying or paused.
            base.UpdateInternal(elapsedFrames);

        }

    }

}
