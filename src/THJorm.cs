/*
 * Runs a crawler that walks around the outline of solid tiles, one step of mSpeed pixels each time
 * its crawl animation finishes. The constructor picks the wall the enemy spawns against and its
 * starting direction. UpdateInternal then checks the surface it is attached to. It either wraps
 * around an outer edge when the probe point past its front is open, or climbs onto a wall blocking
 * its way. Attach keeps mAttachedDir and the sprite rotation in step, and mMovingDir records the
 * matching direction.
 */
using System;
using Microsoft.Xna.Framework;

namespace WelveRex;

class JormFlags
{
    public const float MINIMUM_Z = 16;
}

[THFactory(typeof(THJorm))]
class THJorm : THNPC
{
    #region Type Declarations

    /// <summary>
    /// Stored alongside mAttachedDir at every attachment change; movement itself is driven by
    /// mVelocity.
    /// </summary>
    enum JormMovingDirs
    {
        DOWN,
        UP,
        Left,
        Right,
    }

    #endregion

    public static void AddToFactory()
    {
        THNPCFactory.AddDelegate("THJorm", Create);
    }

    public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content,
        THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
    {
        return new THJorm(content, npcData, position, mapObject);
    }

    JormMovingDirs mMovingDir = JormMovingDirs.Left;
    /// <summary>
    /// Which side of the enemy the surface is on; UpdateInternal branches on it to choose its probe
    /// point and rays.
    /// </summary>
    THCollisionDirs mAttachedDir = THCollisionDirs.Bottom;
    float mSpeed = 19;
    /// <summary>
    /// Pixels ahead of the enemy's position where the probe checks whether the surface underneath
    /// continues.
    /// </summary>
    const float OFFSET_TEST = 2;

    public THJorm(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position,
        THMapObject mapObject)
        : base(content, npcData, position, null)
    {
        // The map object must supply Speed; it sets both the step length per animation cycle and
        // the ray reach past the bounding box.
        mSpeed = mapObject.GetPropertyAsFloat("Speed");
        mSprite.PlayAnimation("Crawl");
        mSprite.SetLockToBeat(false);
        ((THSprite)mSprite).SetFrameIndex(mNPCIndex % 4);

        // Y minus 1 makes a position lying exactly on a tile's top edge resolve to the row above
        // it, the cell the enemy stands in.
        Vector2 tilePos =
            new Vector2(
                (float)(Math.Floor(
                    (position.X) / (THConstants.TILE_WIDTH_PIXELS))),
                (float)(Math.Floor(
                    (position.Y - 1) / (THConstants.TILE_HEIGHT_PIXELS))));

        // Solid neighbours are checked left, right, then above, and the first solid one is taken;
        // with none, the enemy sits on the floor. Each case sets a velocity that keeps the same
        // loop direction: down walls on the left, up walls on the right, leftward along ceilings,
        // rightward along floors.
        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup()
                .GetTilePassableOrPlatform(new Vector2(tilePos.X - 1, tilePos.Y)))
        {
            // Attach to left
            Attach(THCollisionDirs.Left);
            mPosition.X = tilePos.X * THConstants.TILE_WIDTH_PIXELS;
            mPosition.Y -= 8;
            mMovingDir = JormMovingDirs.DOWN;
            mVelocity.Y = mSpeed;
        }
        else if (!DalviLin.GetGameplay().GetCurrentTileMapGroup()
                     .GetTilePassableOrPlatform(new Vector2(tilePos.X + 1, tilePos.Y)))
        {
            // Attach to right
            Attach(THCollisionDirs.Right);
            mPosition.X = (tilePos.X + 1) * THConstants.TILE_WIDTH_PIXELS;
            mPosition.Y -= 8;
            mMovingDir = JormMovingDirs.UP;
            mVelocity.Y = -mSpeed;
        }
        else if (!DalviLin.GetGameplay().GetCurrentTileMapGroup()
                     .GetTilePassableOrPlatform(new Vector2(tilePos.X, tilePos.Y - 1)))
        {
            // Attach to top
            mPosition.Y = tilePos.Y * THConstants.TILE_HEIGHT_PIXELS;
            Attach(THCollisionDirs.Top);
            mMovingDir = JormMovingDirs.Left;
            mVelocity.X = -mSpeed;
        }
        else
        {
            // Attach to bottom
            Attach(THCollisionDirs.Bottom);
            mMovingDir = JormMovingDirs.Right;
            mVelocity.X = mSpeed;
        }

        // The sprite is placed at the original spawn position, not at the wall-adjusted mPosition.
        mSprite.SetPosition(position);
    }

    // This function sets the "AttachDir" flag as well as rotating the sprite according to which wall the Jorm is standing on
    internal void Attach(THCollisionDirs AttachDir)
    {
        // Rotation is relative to floor crawling: left wall 90, ceiling 180, right wall 270
        // degrees. Values not listed leave the angle unchanged but are still stored.
        switch (AttachDir)
        {
            case THCollisionDirs.Bottom:
                mSprite.SetAngle(THUtil.DegreesToRadians(0));
                break;
            case THCollisionDirs.Left:
                mSprite.SetAngle(THUtil.DegreesToRadians(90));
                break;
            case THCollisionDirs.Right:
                mSprite.SetAngle(THUtil.DegreesToRadians(270));
                break;
            case THCollisionDirs.Top:
                mSprite.SetAngle(THUtil.DegreesToRadians(180));
                break;
            default:
                break;
        }

        mAttachedDir = AttachDir;
    }

    public override void Glitch(THGlitchType glitchType)
    {
        base.Glitch(glitchType);
    }

    /// <summary>
    /// Tests a single pixel point; platforms count as passable here.
    /// </summary>
    bool PointPassable(Vector2 point)
    {
        return DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(point);
    }

    /// <summary>
    /// Each enemy crawls around solid tiles in one fixed loop: rightward along floors, up walls on
    /// the right, leftward along ceilings and down walls on the left.
    /// </summary>
    protected override void UpdateInternal(float elapsedFrames)
    {
        // The Jorm doesn't move while it's stunned from a hit
        if (mIsAlive && (!mPaused) && mDamageStunFrames == 0 && mSprite.IsFinished())
        {
            // The whole step is taken at once, with no elapsedFrames scaling, so travel per cycle
            // equals mSpeed.
            mPosition = mPosition + mVelocity;

            // Restarting the animation makes IsFinished false again, which spaces the next step
            // one full crawl cycle later.
            mSprite.PlayAnimation("Crawl");
            mSprite.RestartAnimation();

            THCollidable myBox = GetWorldCollisionBounds();
            RectangleF world_box = myBox.CreateBoundingRect();

            // While glitched, the collision box shifted one step ahead damages tiles through the
            // melee weapon; world_box was captured before the shift and stays unshifted.
            if (mGlitchTypes != 0)
            {
                myBox.mCenter = myBox.mCenter + mVelocity;
                mMeleeWeapon.DamageTilesInBounds(myBox);
            }

            // Starts as the current position and velocity; a ray hit fills in mCollisionPos, which
            // becomes the new position.
            THCollisionResults results = new THCollisionResults(mPosition, mVelocity, elapsedFrames,
                THCollisionDirs.None);

            if (mAttachedDir == THCollisionDirs.Bottom)
            {
                // An open point 2 pixels ahead and 1 below means the floor ends at the front, so a
                // ray is cast back to find the block's side and wrap down it. Otherwise a ray at
                // mid-height looks for a wall ahead to climb.
                if (PointPassable(new Vector2(mPosition.X + OFFSET_TEST, mPosition.Y + 1)))
                {
                    // Left

                    Vector2 pos = new Vector2(mPosition.X + OFFSET_TEST, mPosition.Y + 1);
                    // The ray reaches mSpeed past the box edge, the distance of one more step.
                    Vector2 end = new Vector2(world_box.Left - mSpeed, pos.Y);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), true, true,
                            false, 0, ref results, false, true))
                    {
                        // Switching to a wall zeroes the sideways velocity and moves along the
                        // wall at full speed.
                        mVelocity.X = 0;
                        mVelocity.Y = mSpeed;
                        mPosition = results.mCollisionPos;
                        // X is rounded with THUtil.Round against the tile width so the enemy sits
                        // on the tile column line before crawling the wall.
                        mPosition.X = THUtil.Round(mPosition.X, THConstants.TILE_WIDTH_PIXELS);
                        Attach(THCollisionDirs.Left);
                        mMovingDir = JormMovingDirs.DOWN;
                    }
                }
                else
                {
                    // Right

                    Vector2 pos = new Vector2(mPosition.X, mPosition.Y - (world_box.Width / 2 - 1));
                    // The blocking wall is searched for up to one step beyond the box's right
                    // edge.
                    Vector2 end = new Vector2(world_box.Right + mSpeed, pos.Y);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), false, true,
                            false, 0, ref results, false, true))
                    {
                        mVelocity.X = 0;
                        mVelocity.Y = -mSpeed;
                        mPosition = results.mCollisionPos;
                        mPosition.X = THUtil.Round(mPosition.X, THConstants.TILE_WIDTH_PIXELS);
                        Attach(THCollisionDirs.Right);
                        mMovingDir = JormMovingDirs.UP;
                    }
                }
            }
            else if (mAttachedDir == THCollisionDirs.Left)
            {
                // On a left-side wall moving down, an open point just left of and below the front
                // means the wall ends, so the enemy wraps onto the underside as a ceiling;
                // otherwise it looks down for a floor to turn onto.
                if (PointPassable(new Vector2(mPosition.X - 1, mPosition.Y + OFFSET_TEST)))
                {
                    // Top

                    Vector2 pos = new Vector2(mPosition.X - 1, mPosition.Y + OFFSET_TEST);
                    Vector2 end = new Vector2(pos.X, world_box.Top - mSpeed);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), true, true,
                            false, 0, ref results, false, true))
                    {
                        mVelocity.X = -mSpeed;
                        mVelocity.Y = 0;
                        mPosition = results.mCollisionPos;
                        mPosition.Y = THUtil.Round(mPosition.Y, THConstants.TILE_HEIGHT_PIXELS);
                        Attach(THCollisionDirs.Top);
                        mMovingDir = JormMovingDirs.Left;
                    }
                }
                else
                {
                    // Bot
                    Vector2 pos = new Vector2(mPosition.X + (world_box.Height / 2 - 1), mPosition.Y);
                    // The ray reaches one step below the box, so a floor is found before the enemy
                    // would pass through it.
                    Vector2 end = new Vector2(pos.X, world_box.Bottom + mSpeed);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), false, true,
                            false, 0, ref results, false, true))
                    {
                        mVelocity.X = mSpeed;
                        mVelocity.Y = 0;
                        mPosition = results.mCollisionPos;
                        mPosition.Y = THUtil.Round(mPosition.Y, THConstants.TILE_HEIGHT_PIXELS);
                        Attach(THCollisionDirs.Bottom);
                        mMovingDir = JormMovingDirs.Right;
                    }
                }
            }
            else if (mAttachedDir == THCollisionDirs.Top)
            {
                // Moving left along a ceiling, an open point above and behind the front means the
                // ceiling ends, so the enemy wraps up the side as a right-side wall; otherwise it
                // looks left for a wall to descend.
                if (PointPassable(new Vector2(mPosition.X - OFFSET_TEST, mPosition.Y - 1)))
                {
                    // Right

                    Vector2 pos = new Vector2(mPosition.X - OFFSET_TEST, mPosition.Y - 1);
                    Vector2 end = new Vector2(world_box.Right + mSpeed, pos.Y);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), true, true,
                            false, 0, ref results, false, true))
                    {
                        mVelocity.X = 0;
                        mVelocity.Y = -mSpeed;
                        mPosition = results.mCollisionPos;
                        mPosition.X = THUtil.Round(mPosition.X, THConstants.TILE_WIDTH_PIXELS);
                        Attach(THCollisionDirs.Right);
                        mMovingDir = JormMovingDirs.UP;
                    }
                }
                else
                {
                    // Left

                    Vector2 pos = new Vector2(mPosition.X, mPosition.Y + (world_box.Width / 2 - 1));
                    Vector2 end = new Vector2(world_box.Left - mSpeed, pos.Y);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), false, true,
                            false, 0, ref results, false, true))
                    {
                        mVelocity.X = 0;
                        mVelocity.Y = mSpeed;
                        mPosition = results.mCollisionPos;
                        mPosition.X = THUtil.Round(mPosition.X, THConstants.TILE_WIDTH_PIXELS);
                        Attach(THCollisionDirs.Left);
                        mMovingDir = JormMovingDirs.DOWN;
                    }
                }
            }
            else if (mAttachedDir == THCollisionDirs.Right)
            {
                // Climbing a right-side wall, an open point just right of and below the front
                // means the wall ends, so the enemy wraps onto the top as a floor; otherwise it
                // looks up for a ceiling to turn onto.
                if (PointPassable(new Vector2(mPosition.X + 1, mPosition.Y - OFFSET_TEST)))
                {
                    // Bot

                    Vector2 pos = new Vector2(mPosition.X + 1, mPosition.Y - OFFSET_TEST);
                    Vector2 end = new Vector2(pos.X, world_box.Bottom + mSpeed);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), true, true,
                            false, 0, ref results, false, true))
                    {
                        mVelocity.X = mSpeed;
                        mVelocity.Y = 0;
                        mPosition = results.mCollisionPos;
                        mPosition.Y = THUtil.Round(mPosition.Y, THConstants.TILE_HEIGHT_PIXELS);
                        Attach(THCollisionDirs.Bottom);
                        mMovingDir = JormMovingDirs.Right;
                    }
                }
                else
                {
                    // Top

                    Vector2 pos = new Vector2(mPosition.X - (world_box.Height / 2 - 1), mPosition.Y);
                    Vector2 end = new Vector2(pos.X, world_box.Top - mSpeed);
                    THRay ray = new THRay(pos, end);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), false, true,
                            false, 0, ref results, false, true))
                    {
                        mVelocity.X = -mSpeed;
                        mVelocity.Y = 0;
                        mPosition = results.mCollisionPos;
                        mPosition.Y = THUtil.Round(mPosition.Y, THConstants.TILE_HEIGHT_PIXELS);
                        Attach(THCollisionDirs.Top);
                        mMovingDir = JormMovingDirs.Left;
                    }
                }
            }
        }

        // The base update runs every frame, including while the enemy is stunned, dead or between
        // steps.
        base.UpdateInternal(elapsedFrames);
    }
}
