using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THRectanglePhysics : THPhysics
    {
        public static bool ComputeCharacterVersusRoomCollision(THCharacter character, THRoom room,
            Vector2 position, THCollidable localBounds,
            Vector2 velocity, float timeInFrames,
            bool isGrounded,
            out THCollisionResults earliestResults)
        {
            return ComputeCharacterVersusRoomCollision(character, room,
                position, localBounds,
                velocity, timeInFrames,
                isGrounded,
                /*ignorePlatforms=*/false,
                out earliestResults);
        }
        
        public static bool ComputeCharacterVersusRoomCollision(THCharacter character, THRoom room,
            Vector2 position, THCollidable localBounds,
            Vector2 velocity, float timeInFrames,
            bool isGrounded, bool ignorePlatforms,
            out THCollisionResults earliestResults)
        {
            // Collision detection.
            Vector2 newPosition = position + velocity * timeInFrames;
            Vector2 newVelocity = velocity;
            RectangleF bounds = localBounds.CreateBoundingRect();
            RectangleF worldBounds = bounds;
            worldBounds.Offset(newPosition);
            earliestResults = new THCollisionResults();
            earliestResults.mNewPosition = newPosition;
            earliestResults.mNewVelocity = newVelocity;
            earliestResults.mDeltaT = timeInFrames;
            bool didCollide = false;
            // Other heroes block this character only when its own bounds are flagged as a solid
            // surface.
            if ((localBounds.mCollisionFlags & THSpriteCollisionFlags.SOLID_SURFACE) != 0)
            {
                foreach (THHero hero in room.GetHeroes())
                {
                    if (hero.IsDyingOrDead() || character == hero)
                        continue;

                    THNPC npcCharacter = character as THNPC;
                    // A hero riding this NPC is skipped; otherwise the rider would block its own
                    // mount.
                    if (npcCharacter != null && npcCharacter.GetMountedHeroes() != null && npcCharacter.GetMountedHeroes().Contains(hero))
                        continue;

                    THCollidable heroBounds = hero.GetWorldCollisionBounds();
                    RectangleF heroRect = heroBounds.CreateBoundingRect();
                    if (ComputeMovingRectToRectCollision(ref worldBounds, newPosition, newVelocity, timeInFrames,
                                                         ref heroRect, ref earliestResults))
                    {
                        didCollide = true;
                        // On a hero hit the hero is recorded, just as on NPC hits the NPC is
                        // recorded.
                        earliestResults.mCharacter = hero;
                    }
                }
            }
            List<DalviLinObject> npcList = room.GetNPCs();
            if (npcList != null)
            {
                foreach (DalviLinObject obj in npcList)
                {
                    THCharacter npc = obj as THCharacter;
                    if (npc == null || npc.IsDyingOrDead() || character == npc || npc.GetSprite() == null)
                        continue;

                    THCollidable npcBounds = npc.GetWorldCollisionBounds();
                    if (npcBounds.mType == THCollidableType.RECTANGLE && (npcBounds.mCollisionFlags & THSpriteCollisionFlags.SOLID_SURFACE) != 0)
                    {
                        RectangleF npcRect = npcBounds.CreateBoundingRect();
                        if (ComputeMovingRectToRectCollision(ref worldBounds, newPosition, newVelocity, timeInFrames,
                                                         ref npcRect, ref earliestResults))
                        {
                            didCollide = true;
                            earliestResults.mCharacter = npc;
                        }
                    }
                    else if (npcBounds.mType == THCollidableType.MULTI)
                    {
                        foreach (THCollidable collidable in npcBounds.GetChildCollidables())
                        {
                            if (collidable.mType == THCollidableType.RECTANGLE && (collidable.mCollisionFlags & THSpriteCollisionFlags.SOLID_SURFACE) != 0)
                            {
                                RectangleF npcRect = collidable.CreateBoundingRect();
                                if (ComputeMovingRectToRectCollision(ref worldBounds, newPosition, newVelocity, timeInFrames,
                                                         ref npcRect, ref earliestResults))
                                {
                                    didCollide = true;
                                    earliestResults.mCharacter = npc;
                                }
                            }
                        }
                    }
                }
            }
            // Tiles are resolved last, against the earliest result the characters left, so a tile
            // hit replaces a character hit only if it comes sooner.
            if (ComputeMovingRectToTileMultipleCollision(room.GetTileMapGroup(), newPosition,
                                                         ref bounds, newVelocity,
                                                         isGrounded, ignorePlatforms,
                                                         ref earliestResults))
            {
                didCollide = true;
            }
            return didCollide;
            
        }

        public static bool ComputeCollision(THTileMapGroup tileMap, 
                                            Vector2 position, RectangleF collisionOffsetF, 
                                            Vector2 velocity, float timeInFrames, bool isGrounded,
                                            out THCollisionResults earliestResults)
        {
            return ComputeCollision(tileMap, position, collisionOffsetF, velocity, timeInFrames, isGrounded, false, out earliestResults);
        }
        public static bool ComputeCollision(THTileMapGroup tileMap, 
                                            Vector2 position, RectangleF collisionOffsetF, 
                                            Vector2 velocity, float timeInFrames, bool isGrounded, bool ignorePlatforms,
                                            out THCollisionResults earliestResults)
        {
            Vector2 newPosition = position + velocity * timeInFrames;
            Vector2 newVelocity = velocity;
            
            // Collision detection.
            earliestResults = new THCollisionResults();
            earliestResults.mNewPosition = newPosition;
            earliestResults.mNewVelocity = newVelocity;
            earliestResults.mDeltaT = timeInFrames;
            
            return ComputeMovingRectToTileMultipleCollision(tileMap, newPosition, ref collisionOffsetF, 
                                         newVelocity, isGrounded, ignorePlatforms,
                                         ref earliestResults);
        }
        
        //
        // Description:
        // Computes the intersection of a moving rectangle and a group of rectangular tiles.
        // Results of the computation are specified by the results parameter.
        public static bool ComputeMovingRectToTileMultipleCollision(
            THTileMapGroup tileMap, 
            Vector2 originalPosition, ref RectangleF collisionOffsetF,
            Vector2 originalVelocity, bool isGrounded, bool ignorePlatforms, 
            ref THCollisionResults earliestResults)
        {
            int maxIterations = 10;
                
            float elapsedTime = earliestResults.mDeltaT;
            bool didCollide = false;
                        
            THCollisionDirs collisionDirs = THCollisionDirs.None;
            
            int groundTile = -1;
            // A grounded mover is first snapped onto the terrain within four units, and its ground
            // tile is left out of the slope checks. Without this, walking over slope seams would
            // count as side hits.
            if (isGrounded && ElevateToTerrain(ref earliestResults.mNewPosition, ref collisionOffsetF, 
                                               tileMap, /*alreadyGrounded=*/true, /*alwaysSnapUpwards=*/false,
                                               out groundTile))
            {
                originalPosition = earliestResults.mNewPosition;
            }
            RectangleF worldBounds = collisionOffsetF;
            worldBounds.Offset(originalPosition);
        
			// Each pass moves the rectangle to its first contact and uses up that part of the
			// frame. The loop runs again with the time left over, because sliding along one
			// surface can bring the rectangle into another.
			while(elapsedTime > 0.0f &&
                  ComputeMovingRectToTileCollision(ref earliestResults, ref worldBounds, 
                                                   originalPosition, originalVelocity, 
                                                   elapsedTime,
                                                   groundTile, tileMap, ignorePlatforms))
            // Repeatedly apply collisions.  Note that after moving the position, we need
            // to re-compute the bounds.
			{
                didCollide = true;
                // Keeps the contact directions gathered across passes, since each pass overwrites
                // mCollisionDirs with only its own direction.
                earliestResults.mCollisionDirs |= collisionDirs;
                collisionDirs = earliestResults.mCollisionDirs;
                
                elapsedTime -= earliestResults.mDeltaT;
                // Caps the passes at ten so corners that keep pushing back and forth cannot spin
                // forever. When the cap is reached, velocity is zeroed so the next frame starts
                // from rest.
                if (--maxIterations <= 0)
                {
                    earliestResults.mNewVelocity = new Vector2(0.0f, 0.0f);
                    break;
                }
                // The bounds, position and velocity are rebuilt from the resolved state, so the
                // next pass measures from where this pass stopped.
                if (elapsedTime > 0.0f)
                {
                    earliestResults.mDeltaT = elapsedTime;
                    worldBounds = collisionOffsetF;
                    worldBounds.Offset(earliestResults.mNewPosition);
                    originalPosition = earliestResults.mNewPosition;
                    originalVelocity = earliestResults.mNewVelocity;
                }
			}
            return didCollide;
        }

        //
        // Description:
		// Computes the intersection of a moving rectangle and static tile and results
        // are specified by the results parameter.
        public static bool ComputeMovingRectToTileCollision(
            ref THCollisionResults earliestResults,
            ref RectangleF worldBounds,
            Vector2 originalPosition, Vector2 originalVelocity, float elapsedTime,
            int groundTile, THTileMapGroup tileMap, bool ignorePlatforms = false)
        {
            bool intersectFound = false;

            // Check for line collisions first, and adjust worldBounds accordingly.
            if (ComputeMovingRectToLineTileCollision(ref earliestResults, ref worldBounds,
                                                     originalPosition, originalVelocity, elapsedTime,
                                                     groundTile, tileMap))
            {
                intersectFound = true;
            }
            
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeInclusive(worldBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;
                    if (collisionTiles[tileIndex].GetPassable())
                        continue;

                    RectangleF bounds = THCollisionTile.GetBounds(tileX, tileY);
                    if (collisionTiles[tileIndex].CollisionShape == THTileCollisionShape.SQUARE)
                    {
                        // Check for square tile collisions.
                        if (ComputeMovingRectToRectCollision(
                            ref worldBounds, originalPosition, originalVelocity, elapsedTime,
                            ref bounds, ref earliestResults))
                        {
                            intersectFound = true;
                            earliestResults.mTileIndex = tileIndex;
                        }
                    }
                    else if (collisionTiles[tileIndex].CollisionShape == THTileCollisionShape.PLATFORM && !ignorePlatforms)
                    {
                        // Check for platform tile collisions.
                        if (ComputeMovingRectToPlatformCollision(
                            ref worldBounds, originalPosition, originalVelocity, elapsedTime,
                            bounds.X, bounds.Right, bounds.Y, ref earliestResults))
                        {
                            intersectFound = true;
                            earliestResults.mTileIndex = tileIndex;
                        }
                    }
                }
            }
            
            // Clamped so rounding in the time maths never gives a negative remaining time, which
            // the caller would then add back to the time left.
            earliestResults.mDeltaT = Math.Max(0, earliestResults.mDeltaT);
            return intersectFound;
        }

        //
        // Description:
        // Checks for collision between a moving rectangle and line segment tiles, then
        // adjusts the rectangle accordingly.
        public static bool ComputeMovingRectToLineTileCollision(
            ref THCollisionResults earliestResults,
            ref RectangleF worldBounds,
            Vector2 originalPosition, Vector2 originalVelocity, float elapsedTime,
            int groundTile, THTileMapGroup tileMap)
        {
            bool intersectFound = false;
                
            // Compute intersection depths.
            bool collideBottom = false;
            bool collideLeft = false;            
            
            // Compute tile intersection depth in the different directions.
            THTilePushbackResults leftResults = new THTilePushbackResults(-1);
            if (GetLineTileIntersectionDepthLeft(ref worldBounds, tileMap, groundTile, 
                                                 ref leftResults))
            {
                if (leftResults.mPushBack.X > 0.0f)
                    collideLeft = true;
                else
                    leftResults.mPushBack.X = 0.0f;
                
            }
            THTilePushbackResults rightResults = new THTilePushbackResults(-1);
            if (GetTileTileIntersectionDepthRight(ref worldBounds, tileMap, groundTile,
                                                  ref rightResults))
            {
                if (rightResults.mPushBack.X < 0.0f)
                    collideLeft = true;
                else
                    rightResults.mPushBack.X = 0.0f;
            }
            THTilePushbackResults bottomResults = new THTilePushbackResults(-1);
            if (GetLineTileIntersectionDepthBottom(ref worldBounds, tileMap, groundTile,
                                                   ref bottomResults))
            {
                if (bottomResults.mPushBack.Y < 0.0f)
                    collideBottom = true;
                else
                    bottomResults.mPushBack.Y = 0.0f;
            }
            THTilePushbackResults topResults = new THTilePushbackResults(-1);
            if (GetLineTileIntersectionDepthTop(ref worldBounds, tileMap, groundTile,
                                              ref topResults))
            {
                if (topResults.mPushBack.Y > 0.0f)
                    collideBottom = true;
                else
                    topResults.mPushBack.Y = 0.0f;
            }

            // Minmal translation move the rectangle out of a tile.
            THTilePushbackResults xPushResults;
            // Keeps only the deeper side on each axis, because left and right depths with opposite
            // signs cannot both be applied.
            if (Math.Abs(leftResults.mPushBack.X) >= Math.Abs(rightResults.mPushBack.X))
                xPushResults = leftResults;
            else
                xPushResults = rightResults;
            THTilePushbackResults yPushResults;
            if (Math.Abs(bottomResults.mPushBack.Y) >= Math.Abs(topResults.mPushBack.Y))
                yPushResults = bottomResults;
            else
                yPushResults = topResults;
            Vector2 pushBack = new Vector2(xPushResults.mPushBack.X, yPushResults.mPushBack.Y);

            if (pushBack != Vector2.Zero)
            {
                // Try and resolve the collision using the minimal response algorithm.
                if (pushBack.X != 0.0f && 
                    (pushBack.Y < 0.0f && originalVelocity.Y < 0.0f ||
                     pushBack.Y > 0.0f && originalVelocity.Y > 0.0f))
                {
                    pushBack.Y = 0.0f;
                    collideBottom = false;
                }
                if (pushBack.Y != 0.0f && 
                    (pushBack.X < 0.0f && originalVelocity.X < 0.0f ||
                     pushBack.X > 0.0f && originalVelocity.X > 0.0f))
                {
                    pushBack.X = 0.0f;
                    collideLeft = false;
                }
                // A purely vertical mover is resolved only vertically, and a purely horizontal
                // mover only horizontally, so grazing an edge never knocks it sideways.
                if (pushBack.Y != 0.0f && originalVelocity.Y != 0.0f && originalVelocity.X == 0.0f)
                {
                    pushBack.X = 0.0f;
                    collideLeft = false;
                }
                else if (pushBack.X != 0.0f && originalVelocity.X != 0.0f && originalVelocity.Y == 0.0f)
                {
                    pushBack.Y = 0.0f;
                    collideBottom = false;
                }
                // All pushback was discarded, so there is no contact to resolve and the results
                // stay untouched.
                if (pushBack == Vector2.Zero)
                {
                    // Doh, we needed to use a minimal response, but it wiped out our computed answer.
                    intersectFound = false;
                    return intersectFound;
                }
                
                THCollisionTile[] tiles = tileMap.GetCollisionTiles();
                // Apply response.
                if (collideLeft && (Math.Abs(pushBack.X) < Math.Abs(pushBack.Y) || !collideBottom))
                {
                    if (pushBack.X != 0)
                    {
                        intersectFound = ApplyPushbackX(pushBack, originalPosition, originalVelocity,
                                                        ref worldBounds, elapsedTime, ref earliestResults);
                        if (intersectFound)
                        {
                            earliestResults.mTileIndex = xPushResults.mTileIndex;
                            earliestResults.mNormal = tileMap.GetLineSegment(xPushResults.mTileIndex).mNormal;
                        }
                        return intersectFound;
                    }
                    else
                    {
                        // Reaching here with an X pushback of zero would break the flag
                        // bookkeeping above, so it throws.
                        throw new Exception("Attempted to apply an X pushback of 0.");
                    }
                }
                // A vertical slope response is skipped while grounded, because ElevateToTerrain
                // already placed the mover on its floor tile.
                if (collideBottom && groundTile == -1)
                {
                    if (pushBack.Y != 0.0f)
                    {
                        intersectFound = ApplyPushbackY(pushBack, originalPosition, originalVelocity,
                                                        ref worldBounds, elapsedTime, ref earliestResults);
                        if (intersectFound)
                        {
                            earliestResults.mTileIndex = yPushResults.mTileIndex;
                            earliestResults.mNormal = tileMap.GetLineSegment(yPushResults.mTileIndex).mNormal;
                        }
                    }
                    else
                    {
                        throw new Exception("Attempted to apply a Y pushback of 0.");
                    }
                }
            }
            return intersectFound;
        }

        //
        // Description:
        // Computes the intersection of a moving rectangle and a static rectangle and results
        // are specified by the results parameter.
        public static bool ComputeMovingRectToRectCollision(
            ref RectangleF movingRect,
            Vector2 originalPosition, Vector2 originalVelocity, float elapsedTime,
            ref RectangleF staticRect, ref THCollisionResults earliestResults)
        {
            bool intersectFound = false;
            
            // The sign of each axis gives the push direction out of the static rectangle. The same
            // corner-discarding rules as in the slope path apply below.
            Vector2 pushBack = movingRect.GetIntersectionDepth(ref staticRect);
            if (pushBack != Vector2.Zero)
            {
                // Try and resolve the collision using the minimal response algorithm.
                if (pushBack.X != 0.0f && 
                    (pushBack.Y < 0.0f && originalVelocity.Y < 0.0f ||
                     pushBack.Y > 0.0f && originalVelocity.Y > 0.0f))
                {
                    pushBack.Y = 0.0f;
                }
                if (pushBack.Y != 0.0f && 
                    (pushBack.X < 0.0f && originalVelocity.X < 0.0f ||
                     pushBack.X > 0.0f && originalVelocity.X > 0.0f))
                {
                    pushBack.X = 0.0f;
                }
                if (pushBack.Y != 0.0f && originalVelocity.Y != 0.0f && originalVelocity.X == 0.0f)
                {
                    pushBack.X = 0.0f;
                }
                else if (pushBack.X != 0.0f && originalVelocity.X != 0.0f && originalVelocity.Y == 0.0f)
                {
                    pushBack.Y = 0.0f;
                }
                // The shallower axis is resolved first, with ties going to X. That is the axis the
                // mover most likely crossed last.
                if (pushBack.X != 0.0f && 
                    (Math.Abs(pushBack.X) <= Math.Abs(pushBack.Y) || pushBack.Y == 0.0f))
                {
                    // Backtrace X direction then make the small amount of remaining motion
                    // by setting X to 0.
                    intersectFound = ApplyPushbackX(pushBack, originalPosition, originalVelocity,
                        ref movingRect, elapsedTime, ref earliestResults);
                }
                else if (pushBack.Y != 0.0f && 
                    (Math.Abs(pushBack.Y) <= Math.Abs(pushBack.X) || pushBack.X == 0.0f))
                {
                    // Backtrace Y direction then make the small amount of remaining motion
                    // by setting Y to 0.
                    intersectFound = ApplyPushbackY(pushBack, originalPosition, originalVelocity,
                        ref movingRect, elapsedTime, ref earliestResults);
                }
            }
            
            return intersectFound;
        }

        // Computes the intersection of a rectangle and a platform.
        public static bool ComputeMovingRectToPlatformCollision(
            ref RectangleF movingRect,
            Vector2 originalPosition, Vector2 originalVelocity, float elapsedTime,
            float platformLeft, float platformRight, float platformY, ref THCollisionResults earliestResults)
        {
            // Only apply vertical pushback within the bounds of platformY and only if velocity is downward.
            bool intersectFound = false;
            Vector2 pushback = Vector2.Zero;
            // A one-way platform stops only downward motion, and only when the rectangle's bottom
            // was at or above the platform line before this step. That lets a mover jump up
            // through it from below.
            if (originalVelocity.Y > 0 && movingRect.IntersectsPlatform(platformLeft, platformRight, platformY))
            {
                pushback.Y = platformY - movingRect.Bottom;
                
                // Make sure this is not a ground we're walking on.
                RectangleF tempRect = movingRect;
                tempRect.Location -= (originalVelocity * elapsedTime);
                // Rewinds by the full step to find where the bottom was before the move. If it was
                // already below the line, the mover came from underneath and passes through.
                if (tempRect.Bottom <= platformY)
                    intersectFound = ApplyPushbackY(pushback, originalPosition, originalVelocity,
                                    ref movingRect, elapsedTime, ref earliestResults);
            }
            return intersectFound;
        }

        public static bool ApplyPushbackX(Vector2 pushBack, Vector2 originalPosition, Vector2 originalVelocity,
                                          ref RectangleF worldBounds, float elapsedTime, 
                                          ref THCollisionResults earliestResults)
        {
            pushBack.Y = 0.0f;
            float timePartial;
            if (!THUtil.IsEqualFloat(originalVelocity.X, 0.0f))
            {
                // Converts the depth into frames by dividing by the speed. Example: a depth of 3
                // at 6 units per frame took 0.5 frames, so contact came 0.5 frames before the end
                // of the step.
                float distanceTraveled = Math.Abs(pushBack.X / originalVelocity.X);
                timePartial = elapsedTime - distanceTraveled;
            }
            else
            {
                timePartial = 0.0f;
            }
            // A contact later than the earliest one already recorded is ignored, so among several
            // obstacles the first one reached wins.
            if (timePartial > earliestResults.mDeltaT)
            {
                return false;
            }
            bool result = true;
            // The position is the start point plus the push, taken from the end of the step. The
            // remaining mDeltaT is timePartial, and the caller subtracts it from the time left.
            earliestResults.mNewPosition = originalPosition + pushBack;
            earliestResults.mCollisionPos.Y = originalPosition.Y;
            earliestResults.mNewVelocity = originalVelocity;
            earliestResults.mDeltaT = timePartial;

            if (pushBack.X < 0)
            {
                // Collided with something on the left
                earliestResults.mCollisionPos.X = worldBounds.Right + pushBack.X;
                earliestResults.mCollisionDirs = THCollisionDirs.Right;
                earliestResults.mNormal = new Vector2(-1, 0);
                // Velocity is zeroed only when moving into the wall. A mover already heading away
                // keeps its speed.
                if (originalVelocity.X > 0)
                {
                    earliestResults.mNewVelocity.X = 0.0f;
                    return result;
                }
            }
            else if (pushBack.X > 0)
            {
                // Collided with something on the right
                earliestResults.mCollisionPos.X = worldBounds.Left + pushBack.X;
                earliestResults.mCollisionDirs = THCollisionDirs.Left;
                earliestResults.mNormal = new Vector2(1, 0);
                if (originalVelocity.X < 0)
                {
                    earliestResults.mNewVelocity.X = 0.0f;
                }
            }
            return result;
        }

        public static bool ApplyPushbackY(Vector2 pushBack, Vector2 originalPosition, Vector2 originalVelocity,
                                          ref RectangleF worldBounds, float elapsedTime, 
                                          ref THCollisionResults earliestResults)
        {
            pushBack.X = 0.0f;
            float timePartial;
            // Zero vertical speed gives a time of 0, so a static overlap is always treated as the
            // earliest contact.
            if (!THUtil.IsEqualFloat(originalVelocity.Y, 0.0f))
            {
                float distanceTraveled = Math.Abs(pushBack.Y / originalVelocity.Y);
                timePartial = elapsedTime - distanceTraveled;
            }
            else
            {
                timePartial = 0.0f;
            }
            if (timePartial > earliestResults.mDeltaT)
            {
                return false;
            }
            bool result = true;
            earliestResults.mNewPosition = originalPosition + pushBack;
            earliestResults.mCollisionPos.X = originalPosition.X;
            earliestResults.mNewVelocity = originalVelocity;
            earliestResults.mDeltaT = timePartial;
        
            if (pushBack.Y < 0)
            {
                // Collided with something on the bottom
                earliestResults.mCollisionPos.Y = worldBounds.Bottom + pushBack.Y;
                earliestResults.mCollisionDirs = THCollisionDirs.Bottom;
                earliestResults.mNormal = new Vector2(0, -1);
                // Hitting the floor while falling ends the fall. Hitting the underside while
                // rising, below, ends the rise.
                if (originalVelocity.Y > 0)
                {
                    earliestResults.mNewVelocity.Y = 0.0f;
                    return result;
                }
            }
            else if (pushBack.Y > 0)
            {
                // Collided with something on the top
                earliestResults.mCollisionPos.Y = worldBounds.Top + pushBack.Y;
                earliestResults.mCollisionDirs = THCollisionDirs.Top;
                earliestResults.mNormal = new Vector2(0, 1);
                if (originalVelocity.Y < 0)
                {
                    earliestResults.mNewVelocity.Y = 0.0f;
                }
            }
            return result;
        }

        
        #region Tile Versus Sprite/Sprite Group Collision
        
        //
        // Description:
        // Computes the intersection of a moving rectangle and a group of rectangular tiles.
        // Results of the computation are specified by the results parameter.
        public static bool ComputeMovingRectToFlaggedTileCollision(
            THTileMapGroup tileMap, 
            Vector2 position, RectangleF collisionOffsetF,
            Vector2 velocity, float timeSegment, uint typeMask,
            out THCollisionResults earliestResults)
        {
            // Collision detection.
            position = position + velocity * timeSegment;
            RectangleF bounds = collisionOffsetF;
            bounds.Offset(position);
            earliestResults = new THCollisionResults();
            earliestResults.mNewPosition = position;
            earliestResults.mNewVelocity = velocity;
            earliestResults.mDeltaT = timeSegment;
            
            bool hitSomething = false;
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeInclusive(bounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;

                    if (!tileMap.GetDamageableBy(tileIndex, typeMask))
                        continue;

                    if (collisionTiles[tileIndex].CollisionShape != THTileCollisionShape.SQUARE)
                        continue;

                    RectangleF tileBounds = THCollisionTile.GetBounds(tileX, tileY);
                    if (ComputeMovingRectToRectCollision(
                        ref bounds, position, velocity, timeSegment,
                        ref tileBounds, ref earliestResults))
                    {
                        hitSomething = true;
                        earliestResults.mTileIndex = tileIndex;
                    }
                }               
            }
            earliestResults.mDeltaT = Math.Max(0.0f, earliestResults.mDeltaT);
            return hitSomething;
        }

        // Computes intersection of a static collidable (AOE or melee attack) with tile flags.
        public static bool ComputeStaticCollidableToFlaggedTileCollision(THTileMapGroup tileMap, THCollidable bounds, uint typeFlags,
                                                                         List<int> hitTiles)
        {
            // Collision disabled?
            if ((bounds.mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0)
                return false;

            // Convert to world space.
            RectangleF worldBounds = bounds.CreateBoundingRect();

            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeInclusive(worldBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            bool hit = false;
            for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;

                    if (!tileMap.GetDamageableBy(tileIndex, typeFlags))
                        continue;

                    RectangleF tileBoundsRF = THCollisionTile.GetBounds(tileX, tileY);

                    if (bounds.ComputeIntersection(tileBoundsRF))
                    {
                        hit = true;
                        hitTiles.Add(tileIndex);
                    }
                }
            }
            return hit;
        }

        #endregion
        
        #region Static Sprite/Sprite Group and Tile Collision
        
        // Computes the intersection of a static collidable and a tile by checking intersection against the
        // bounding box of the collidable.
        public static bool ComputeStaticCollidableToTileCollision(THTileMapGroup tileMap, THCollidable bounds)
        {
            RectangleF worldBounds = bounds.CreateBoundingRect();

            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeInclusive(worldBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;                    
                    if (tileMap.GetPassableOrPlatform(tileIndex))
                        continue;

                    RectangleF tileBoundsRF = THCollisionTile.GetBounds(tileX, tileY);
                    Vector2 pushBack = Vector2.Zero;
                    if (bounds.ComputeIntersection(tileBoundsRF, ref pushBack))
                    {
                        if (pushBack == Vector2.Zero)
                            continue;

                        // A touch with zero depth does not count. Square overlaps count at once;
                        // slope tiles also need the actual surface to cut into the bounds.
                        return collisionTiles[tileIndex].CollisionShape != THTileCollisionShape.LINE_FILLED ||
                            ComputeStaticRectToPixelTileCollision(ref worldBounds, tileMap);
                    }
                }
            }
            return false;
        }

        // Determines collision to pixel tiles only by checking the farthest directions right, left, top, bottom
        // of the bounds being static.
        public static bool ComputeStaticRectToPixelTileCollision(ref RectangleF worldBounds, THTileMapGroup tileMap)
        {
            // Check for line collisions first, and adjust worldBounds accordingly.
            THTilePushbackResults leftResults = new THTilePushbackResults(-1);
            if (GetLineTileIntersectionDepthLeft(ref worldBounds, tileMap, -1, ref leftResults))
            {
                // Left returns positive when intersect.
                if (leftResults.mPushBack.X > 0.0f)
                    return true;
            }
            
            // Compute tile intersection depth in the different directions.
            THTilePushbackResults rightResults = new THTilePushbackResults(-1);
            if (GetTileTileIntersectionDepthRight(ref worldBounds, tileMap, -1, ref rightResults))
            {
                // Right returns negative when intersect.
                if (rightResults.mPushBack.X < 0.0f)
                    return true;
            }
            THTilePushbackResults bottomResults = new THTilePushbackResults(-1);
            if (GetLineTileIntersectionDepthBottom(ref worldBounds, tileMap, -1, ref bottomResults))
            {
                // Bottom returns negative when intersect.
                if (bottomResults.mPushBack.Y < 0.0f)
                    return true;
            }
            THTilePushbackResults topResults = new THTilePushbackResults(-1);
            if (GetLineTileIntersectionDepthTop(ref worldBounds, tileMap, -1, ref topResults))
            {
                // Top returns positive when intersect.
                if (topResults.mPushBack.Y > 0.0f)
                    return true;
            }
            return false;
        }
        
        #endregion

        public static bool UpdateGroundNPC(THRoom room, Vector2 position, RectangleF collisionOffsetF, ref Vector2 pushBack, THHero hero)
        {
            RectangleF worldBounds = collisionOffsetF;
            worldBounds.Offset(position);

            List<DalviLinObject> npcList = room.GetNPCs();
            RectangleF testBounds = worldBounds;
            // A probe with zero height lies one unit below the hero's feet, so standing exactly on
            // top still counts as contact.
            testBounds.Y = testBounds.Bottom + 1.0f;
            testBounds.Height = 0.0f;
            // if already groundNPC is still on top, then use this
            if (hero.GetGroundNPC() != null)
            {
                THCollidable npcWorldBounds = hero.GetGroundNPC().GetWorldCollisionBounds();
                RectangleF npcRect = npcWorldBounds.CreateBoundingRect();
                if (testBounds.IntersectsMore(npcRect))
                {
                    pushBack = worldBounds.GetIntersectionDepth(ref npcRect);
                    if (pushBack.Y >= -4.0f
                     && pushBack.Y <= 4.0f)
                    {
                        return true;
                    }
                }
            }

            // otherwise, check list of all NPCs for newly grounded hero
            foreach (THNPC npc in npcList)
            {
                if (npc.IsDyingOrDead() || !npc.IsMountable())
                    continue;

                THCollidable npcWorldBounds = npc.GetWorldCollisionBounds();
                RectangleF npcRect = npcWorldBounds.CreateBoundingRect();

                // does the hero contact the NPC?
                if (testBounds.IntersectsMore(npcRect))
                {
                    pushBack = worldBounds.GetIntersectionDepth(ref npcRect);
                    float heroBottomDist = worldBounds.Bottom - npcRect.Top;
                    if (heroBottomDist >= -4.0f
                     && heroBottomDist <= 4.0f)
                    {
                        // make sure the hero doesn't overlap any tile when moved onto the npc
                        RectangleF extendedBounds = worldBounds;
                        extendedBounds.Y = npcRect.Y - worldBounds.Height;
                        extendedBounds = RectangleF.Union(extendedBounds, npcRect);
                        THCollidable extendedCollidable = new THCollidable(extendedBounds);

                        // don't set ground to NPC if tiles are in the way
                        if (ComputeStaticCollidableToTileCollision(room.GetTileMapGroup(), extendedCollidable))
                            continue;

                        hero.SetGroundNPC(npc);
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool ElevateToTerrain(THRoom room,
            ref Vector2 outPosition, RectangleF collisionOffsetF,
            bool alreadyGrounded, bool alwaysSnapUpwards, out int groundTile, THHero hero = null)
        {
            Vector2 pushBack = Vector2.Zero;

            if (hero != null && UpdateGroundNPC(room, outPosition, collisionOffsetF, ref pushBack, hero))
            {
                groundTile = -1;
                outPosition.Y += pushBack.Y;
                return true;
            }

            return ElevateToTerrain(ref outPosition, ref collisionOffsetF, 
                room.GetTileMapGroup(), alreadyGrounded, alwaysSnapUpwards, out groundTile);
        }
            
        public static bool ElevateToTerrain(ref Vector2 outPosition, ref RectangleF collisionOffsetF,
                                            THTileMapGroup tileMap, bool alreadyGrounded, bool alwaysSnapUpwards, out int groundTile)
        {
            RectangleF bounds = collisionOffsetF;
            bounds.Offset(outPosition);
                
            float deltaY = 0.0f;            
            // Get the delta required to raise position so that it is on the terrain.
            GetTerrainDelta(ref bounds, tileMap, out groundTile, out deltaY);
            
            // We're only going to apply the elevation delta when within a certain
            // threshold. Otherwise the sprite went off the edge or too far down a terrain.
            // However, if it was already grounded, then we don't care about this case
            // because if we're already on terrain, then we're starting at 0, and there
            // is nowhere to fall.
            if (alreadyGrounded)
            {
                // alwaysSnapUpwards also allows any upward correction, with no limit on how far
                // up; downward snaps stay within four units.
                if (alwaysSnapUpwards)
                {
                    if (deltaY <= 4.0f)
                    {
                        // If the delta is below 0, this means we're colliding, or already on
                        // top of the ground. Apply the correction to make sure we're not
                        // floating above (i.e. a hitch in movement due to a platform not responding
                        // quickly enough to a movement).
                        outPosition.Y += deltaY;
                        return true;
                    }
                }
                else
                {
                    if (deltaY >= -4.0f && deltaY <= 4.0f)
                    {
                        outPosition.Y += deltaY;
                        return true;
                    }
                }
            }
            else
            {
                // An airborne mover only reports landing when it is at most four units into the
                // ground, and its position is left unchanged.
                if (deltaY >= -4.0f && deltaY <= 0)
                {
                    return true;
                }                    
            }
            // No usable ground was found, so the ground tile is cleared to keep later slope checks
            // from skipping an unrelated tile.
            groundTile = -1;
            return false;
        }
    
        public static void GetTerrainDelta(ref RectangleF collisionBounds, THTileMapGroup tileMap, out int groundTile, out float deltaY)
        {
            groundTile = -1;
            deltaY = 0;
            
            float lowestY = float.MaxValue;
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            int widthTiles = tileMap.mWidthTiles;
            int heightTiles = tileMap.mHeightTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeInclusiveY(collisionBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            // Rows are scanned from one row below the bounds up to one row above the bottom row.
            // Square and platform tops count only below that top row, since tiles at head height
            // are not ground.
            for (int tileY = tileBottom - 1, heightY = THUtil.ClampTile(tileBottom + 1, 0, heightTiles - 1); heightY >= tileY; --heightY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = heightY * widthTiles + tileX;
                    if (collisionTiles[tileIndex].GetPassable())
                        continue;
                    
                    RectangleF bounds = THCollisionTile.GetBounds(tileX, heightY);
                    float y = float.MaxValue;
                    switch (collisionTiles[tileIndex].CollisionShape)
                    {
                        case THTileCollisionShape.PLATFORM:
                        case THTileCollisionShape.SQUARE:
                            if (heightY != tileY)
                            {
                                y = bounds.Y;
                            }
                            break;
                        case THTileCollisionShape.LINE_FILLED:
                            // Compute bounds of intersection.
                            float low = Math.Max(collisionBounds.Top, bounds.Top);
                            float high = Math.Min(collisionBounds.Bottom, bounds.Bottom);
                            float left = Math.Max(collisionBounds.Left, bounds.Left);
                            float right = Math.Min(collisionBounds.Right, bounds.Right);
                            y = GetLineTileMinY(tileIndex, tileMap, left, right, low, high, true);
                            break;
                    }
                    
                    // Select the lowest possible block to net the minimum Y.
                    if (y < lowestY)
                    {
                        groundTile = tileIndex;
                        lowestY = y;
                    }
                }
            }
            // If no ground is found, lowestY stays at float.MaxValue and deltaY becomes huge, so
            // the thresholds in ElevateToTerrain reject it.
            deltaY = lowestY - collisionBounds.Bottom;
        }
    
        public static void GetCeilingDelta(ref RectangleF collisionBounds, THTileMapGroup tileMap, out float deltaY)
        {
            deltaY = 0;
            float highestY = float.MinValue;
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeInclusiveY(collisionBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;
                    if (collisionTiles[tileIndex].GetPassable())
                        continue;
                    
                    float y = float.MinValue;
                    RectangleF bounds = THCollisionTile.GetBounds(tileX, tileY);
                    if (collisionTiles[tileIndex].CollisionShape == THTileCollisionShape.SQUARE)
                    {
                        y = bounds.Bottom;
                    }
                    else if (collisionTiles[tileIndex].CollisionShape == THTileCollisionShape.LINE_FILLED)
                    {
                        float top = Math.Max(collisionBounds.Top, bounds.Top);
                        float bottom = Math.Min(collisionBounds.Bottom, bounds.Bottom);
                        float left = Math.Max(collisionBounds.Left, bounds.Left);
                        float right = Math.Min(collisionBounds.Right, bounds.Right);
                        y = GetLineTileMaxY(tileIndex, tileMap, left, right, top, bottom);
                    }
                    
                    if (y > highestY)
                    {
                        highestY = y;
                    }
                }
            }
            // With no ceiling found, highestY stays at float.MinValue, which gives a huge negative
            // delta.
            deltaY = highestY - collisionBounds.Top;
        }        

        public static bool GetLineTileIntersectionDepthBottom(ref RectangleF collisionBounds, THTileMapGroup tileMap, int groundTile,
            ref THTilePushbackResults results)
        {
            results.mPushBack.Y = 0.0f;
            bool intersects = false;
            
            // Starts one tile (16 units) below the bounds, so any real hit inside the scanned rows
            // is lower than this and replaces it.
            float lowestY = collisionBounds.Bottom + 16.0f;
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            
            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeExclusive(collisionBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            // The scan runs upward from the row below the bounds to the bottom row, so a slope
            // that rises past its tile top can move the start row up into the row above.
            for (int tileY = tileBottom, heightY = THUtil.ClampTile(tileBottom + 1, 0, tileMap.mHeightTiles - 1); heightY >= tileY; --heightY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = heightY * widthTiles + tileX;
                    if (tileIndex == groundTile)
                        continue;
                    if (collisionTiles[tileIndex].GetPassable())
                        continue;
                    if (collisionTiles[tileIndex].CollisionShape != THTileCollisionShape.LINE_FILLED)
                        continue;
                    
                    RectangleF bounds = THCollisionTile.GetBounds(tileX, heightY);
                    if (bounds.Top > collisionBounds.Bottom)
                        continue;
                    
                    // Compute bounds of intersection.
                    float low = Math.Max(collisionBounds.Top, bounds.Top);
                    float high = Math.Min(collisionBounds.Bottom, bounds.Bottom);
                    float left = Math.Max(collisionBounds.Left, bounds.Left);
                    float right = Math.Min(collisionBounds.Right, bounds.Right);
                    float y = GetLineTileMinY(tileIndex, tileMap, left, right, low, high, true);
                    if (y <= bounds.Top)
                    {
                        // The hit sits at or above this tile's top, so the outer loop keeps
                        // climbing one row; if no row is left, the slope runs off the top of the
                        // map and the method reports no hit.
                        tileY = heightY - 1;
                        if (tileY < 0)
                        {
                            // This is really really really bad. The line segment is so steep that
                            // it just continues off the map infinitely.
                            Console.WriteLine("THRectanglePhysics.GetIntersectionDepthBottom: intersection depth continues off the top of the map.");
                            return false;
                        }
                        // A hit strictly above the tile top belongs to the row above, which the
                        // climbing loop now checks; only a hit exactly on the top edge counts
                        // here.
                        if (y < bounds.Top)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (y > bounds.Bottom)
                            continue;
                    }

                    // Take the lowest intersection depth.
                    if (y < lowestY)
                    {
                        lowestY = y;
                        results.mTileIndex = tileIndex;
                    }

                    intersects = true;
                }
            }
            
            if (intersects)
            {
                // A negative value means the rectangle sinks into the slope and must move up by
                // that amount. Example: bottom at 100 and slope surface at 94 give a pushback of
                // -6.
                results.mPushBack.Y = lowestY - collisionBounds.Bottom;
                results.mCollisionDirs = THCollisionDirs.Bottom;
            }
            
            return intersects;
        }
        
        public static bool GetLineTileIntersectionDepthTop(ref RectangleF collisionBounds, THTileMapGroup tileMap, int groundTile,
            ref THTilePushbackResults results)
        {
            results.mPushBack.Y = 0.0f;
            bool intersects = false;
            
            float highestY = collisionBounds.Top - 16.0f;
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            
            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeExclusive(collisionBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            
            // Have to start adding from the top since we're doing a subtract (so array is sorted downward)
            // and we need the highest first.
            int heightY = THUtil.ClampTile(tileTop - 1, 0, tileMap.mHeightTiles - 1);
            for (int tileY = tileTop; tileY >= heightY; --tileY)
            {
                for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;
                    if (tileIndex == groundTile)
                        continue;
                    if (collisionTiles[tileIndex].GetPassable())
                        continue;
                    if (collisionTiles[tileIndex].CollisionShape != THTileCollisionShape.LINE_FILLED)
                        continue;                    
                    
                    RectangleF bounds = THCollisionTile.GetBounds(tileX, tileY);
                    if (bounds.Bottom < collisionBounds.Top)
                        continue;
                        
                    // Compute bounds of intersection.
                    float top = Math.Max(collisionBounds.Top, bounds.Top);
                    float bottom = Math.Min(collisionBounds.Bottom, bounds.Bottom);
                    float left = Math.Max(collisionBounds.Left, bounds.Left);
                    float right = Math.Min(collisionBounds.Right, bounds.Right);                    
                    float y = GetLineTileMaxY(tileIndex, tileMap, left, right, top, bottom);
                    if (y > bounds.Bottom)
                        continue;
                    if (y < bounds.Top)
                        continue;

                    // Take the highest intersection depth.
                    if (y > highestY)
                    {
                        highestY = y;
                        results.mTileIndex = tileIndex;
                    }

                    intersects = true;
                }
            }
                
            if (intersects)
            {
                results.mPushBack.Y = highestY - collisionBounds.Top;
                results.mCollisionDirs = THCollisionDirs.Top;
            }
            
            return intersects;
        }
        
        public static bool GetTileTileIntersectionDepthRight(ref RectangleF collisionBounds, THTileMapGroup tileMap, int groundTile,
                                                             ref THTilePushbackResults results)
        {
            results.mPushBack.X = 0.0f;
            bool intersects = false;
            
            float leftmostX = collisionBounds.Right + 16.0f;
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            
            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeExclusive(collisionBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            
            int startLeft = tileRight;
            int endRight = THUtil.ClampTile(tileRight + 1, 0, widthTiles - 1);
            for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
            {
                for (int tileX = startLeft; tileX <= endRight; ++tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;
                    if (tileIndex == groundTile)
                        continue;
                    if (collisionTiles[tileIndex].GetPassable())
                        continue;
                    if (collisionTiles[tileIndex].CollisionShape != THTileCollisionShape.LINE_FILLED)
                        continue;                    
                    
                    RectangleF bounds = THCollisionTile.GetBounds(tileX, tileY);
                    if (bounds.Left > collisionBounds.Right)
                        continue;
                    
                    // Compute bounds of intersection.
                    float top = Math.Max(collisionBounds.Top, bounds.Top);
                    float bottom = Math.Min(collisionBounds.Bottom, bounds.Bottom);
                    float left = Math.Max(collisionBounds.Left, bounds.Left);
                    float right = Math.Min(collisionBounds.Right, bounds.Right);                    
                    float x = GetLineTileMinX(tileIndex, tileMap, left, right, top, bottom);
                    if (x > bounds.Right)
                        continue;
                    if (x < bounds.Left)
                        continue;
                    
                    // Take the leftmost intersection depth.
                    if (x < leftmostX)
                    {
                        leftmostX = x;
                        results.mTileIndex = tileIndex;
                    }

                    intersects = true;
                }
            }
                
            if (intersects)
            {
                results.mPushBack.X = leftmostX - collisionBounds.Right;
                results.mCollisionDirs = THCollisionDirs.Right;
            }
            
            return intersects;
        }
        
        public static bool GetLineTileIntersectionDepthLeft(ref RectangleF collisionBounds, THTileMapGroup tileMap, int groundTile,
                                                            ref THTilePushbackResults results)
        {
            results.mPushBack.X = 0.0f;
            bool intersects = false;
            
            float rightmostX = collisionBounds.Left - 16.0f;
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            
            int widthTiles = tileMap.mWidthTiles;
            int tileLeft, tileRight, tileTop, tileBottom;
            tileMap.GetTileRangeExclusive(collisionBounds, out tileLeft, out tileRight, out tileTop, out tileBottom);
            
            int startRight = tileLeft;
            int endLeft = THUtil.ClampTile(tileLeft - 1, 0, widthTiles - 1);
            for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
            {
                for (int tileX = startRight; tileX >= endLeft; --tileX)
                {
                    int tileIndex = tileY * widthTiles + tileX;
                    if (tileIndex == groundTile)
                        continue;
                    if (collisionTiles[tileIndex].GetPassable())
                        continue;
                    if (collisionTiles[tileIndex].CollisionShape != THTileCollisionShape.LINE_FILLED)
                        continue;                    
                    
                    RectangleF bounds = THCollisionTile.GetBounds(tileX, tileY);
                    if (bounds.Right < collisionBounds.Left)
                        continue;
                        
                    // Compute bounds of intersection.
                    float top = Math.Max(collisionBounds.Top, bounds.Top);
                    float bottom = Math.Min(collisionBounds.Bottom, bounds.Bottom);
                    float left = Math.Max(collisionBounds.Left, bounds.Left);
                    float right = Math.Min(collisionBounds.Right, bounds.Right);
                    float x = GetLineTileMaxX(tileIndex, tileMap, left, right, top, bottom);
                    if (x < bounds.Left)
                        continue;
                    if (x > bounds.Right)
                        continue;
                    
                    // Take the rightmost intersection depth.
                    if (x > rightmostX)
                    {
                        rightmostX = x;
                        results.mTileIndex = tileIndex;
                    }

                    intersects = true;
                }
            }
                
            if (intersects)
            {
                results.mPushBack.X = rightmostX - collisionBounds.Left;
                results.mCollisionDirs = THCollisionDirs.Left;
            }
            
            return intersects;
        }
        
        //
        // Description:
        // Returns the minimum Y coordinate of the line tile at the range of X in left to right where Y
        // is bounded by top and bottom.
        // Returns int.MaxValue if none found.
        public static float GetLineTileMinY(int index, THTileMapGroup tileMap, float left, float right, float top, float bottom, bool nonInclusive)
        {
            THLineSegment lineSegment = tileMap.GetLineSegment(index);
            return GetLineSegmentMinY(ref lineSegment, left, right, top, bottom, nonInclusive);
        }

        public static float GetLineSegmentMinY(ref THLineSegment lineSegment, float left, float right, float top, float bottom, bool nonInclusive)
        {
            // A segment whose normal points down is a ceiling surface and is not ground, so it
            // returns the sentinel int.MaxValue, which always loses the minimum test.
            if (lineSegment.mNormal.Y > 0.0f)
                return int.MaxValue;

            float lowestY = int.MaxValue;
            float temp = int.MaxValue;
            // Only the two edges of the overlap are sampled. For a straight segment the extreme
            // value is always at an end, so the middle need not be checked.
            if (ComputeLineSegmentY(left, ref lineSegment, ref temp))
                lowestY = Math.Min(temp, lowestY);
            if (ComputeLineSegmentY(right, ref lineSegment, ref temp))
                lowestY = Math.Min(temp, lowestY);
            return lowestY;
        }

        public static float GetLineTileMaxY(int index, THTileMapGroup tileMap, float left, float right, float top, float bottom)
        {
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            THLineSegment lineSegment = tileMap.GetLineSegment(index);
            if (lineSegment.mNormal.Y < 0.0f)
                return int.MinValue;

            float highestY = int.MinValue;
            float temp = int.MinValue;
            if (ComputeLineSegmentY(left, ref lineSegment, ref temp))
                highestY = Math.Max(temp, highestY);
            if (ComputeLineSegmentY(right, ref lineSegment, ref temp))
                highestY = Math.Max(temp, highestY);
            return highestY;
        }
        
        public static float GetLineTileMinX(int index, THTileMapGroup tileMap, float left, float right, float top, float bottom)
        {
            tileMap.GetCollisionTiles();
            THLineSegment lineSegment = tileMap.GetLineSegment(index);
            if (lineSegment.mNormal.X > 0.0f)
                return int.MaxValue;

            float leftmostX = int.MaxValue;
            float temp = int.MaxValue;
            if (ComputeLineSegmentX(top, ref lineSegment, ref temp))
                leftmostX = Math.Min(temp, leftmostX);
            if (ComputeLineSegmentX(bottom, ref lineSegment, ref temp))
                leftmostX = Math.Min(temp, leftmostX);
            return leftmostX;
        }

        public static float GetLineTileMaxX(int index, THTileMapGroup tileMap, float left, float right, float top, float bottom)
        {
            tileMap.GetCollisionTiles();
            THLineSegment lineSegment = tileMap.GetLineSegment(index);
            if (lineSegment.mNormal.X < 0.0f )
                return int.MinValue;

            float rightmostX = int.MinValue;
            float temp = int.MinValue;
            if (ComputeLineSegmentX(top, ref lineSegment, ref temp))
                rightmostX = Math.Max(temp, rightmostX);
            if (ComputeLineSegmentX(bottom, ref lineSegment, ref temp))
                rightmostX = Math.Max(temp, rightmostX);
            return rightmostX;
        }

        public static float? ComputeRayIntersection(ref THRay ray, RectangleF tileBounds, THCollisionTile tile, THTileMapGroup tileMapGroup, int index, bool checkBehindRay, out Vector2 normal, bool checkStairs = false)
        {
            normal = Vector2.Zero;

            if (checkStairs)
            {
                if (tile.mFlags.HasFlag(THTileFlags.FLAG_STAIR))
                {
                    // stairs are line segments
                    THLineSegment lineSegment = tileMapGroup.GetLineSegment(index);

                    // check for intersection of segment with ray
                    float hitScale;
                    float surfaceIntersection;
                    if (ray.Intersects(ref lineSegment, checkBehindRay, out hitScale, out surfaceIntersection))
                    {
                        // The hit scale is a fraction of the ray, so multiplying by the length
                        // gives the distance along the ray.
                        float? intersection = hitScale * ray.mLength;
                        normal = lineSegment.mNormal;
                        return intersection;
                    }
                }
            }
            else
            {
                if (tile.CollisionShape == THTileCollisionShape.SQUARE)
                {
                    // Note: changed this so that we give priority on the opposite edges of the the square we are in,
                    // thus letting us penetrate when at the edges.
                    float? intersection = ray.Intersects(tileBounds, /*checkBehindRay*/false, out normal);
                    // A distance of 0 means the ray starts inside the square, so it retries
                    // looking ahead for the far edge. That lets a ray leave the tile it starts in.
                    if (intersection.HasValue && intersection.Value == 0.0f)
                    {
                        // This means that the ray is starting within the tile bounds...
                        // check for forward intersections instead
                        return ray.Intersects(tileBounds, true, out normal);
                    }
                    else
                    {
                        return intersection;
                    }
                }
                else if (tile.CollisionShape == THTileCollisionShape.LINE_FILLED)
                {
                    float? squareIntersection = ray.IntersectsAny(tileBounds, /*checkBehindRay*/false, out normal);
                    if (squareIntersection == null)
                        return null;
                    if (squareIntersection.Value == 0.0f)
                    {
                        // The starting origin is inside of the tile... do forward projection intersection check
                        squareIntersection = ray.Intersects(tileBounds, /*checkBehindRay*/true, out normal);
                    }
                    
                    // compute line tile collision, turning this into multiple collision checks of ray / line tile since
                    // there may be multiple line segments in this block.
                    THLineSegment lineSegment = tileMapGroup.GetLineSegment(index);

                    // test if we're starting above a line tile, in that case do not return anything since
                    // we can walk over them. If however, we're starting under a line tile,
                    // then we hit the line tile as well as its neighbors.
                    // Rays can still be cast through line tiles so long as they do not overlap the ray.
                    Vector2 rayEnd = ray.mStartPoint + ray.mDirection * ray.mLength;
                    // A ray that starts in the slope tile's box and leaves it reports no box hit,
                    // so a character can stand on the slope and still cast out of it.
                    if (tileBounds.ContainsMore(ray.mStartPoint.X, ray.mStartPoint.Y) && !tileBounds.ContainsMore(rayEnd.X, rayEnd.Y))
                    {
                        // return nothing on a line tile so you can walk atop of it.
                        squareIntersection = null;
                    }
                    else
                    {
                        Vector2 testPoint = ray.mStartPoint;
                        if (squareIntersection.Value >= 0.0f || checkBehindRay)
                        {
                            testPoint += ray.mDirection * squareIntersection.Value;
                        }
                        
                        if (!THPhysics.IsBelowLine(testPoint, ref lineSegment))
                            squareIntersection = null;
                    }
                    
                    // always allow for stepping up onto a stair so that you can repenetrate back to proper level - a player will never walk left / right on an upward square!
                    // Also, you can always shoot orthogonally into a stair (play anims), it won't damage you so subject it to jousting effects like a square.
                    if (Vector2.Dot(ray.mDirection, lineSegment.mNormal) >= 0.0f)
                    {
                        return squareIntersection;
                    }
                    
                    float hitScale;
                    float surfaceIntersection;
                    if (ray.Intersects(ref lineSegment, checkBehindRay, out hitScale, out surfaceIntersection))
                    {
                        float? hitIntersection = hitScale * ray.mLength;
                        if (squareIntersection == null)
                        {
                            squareIntersection = hitIntersection;
                            normal = lineSegment.mNormal;
                        }
                        else if (hitIntersection < squareIntersection.Value)
                        {
                            squareIntersection = hitIntersection;
                            normal = lineSegment.mNormal;
                        }
                    }
                    return squareIntersection;
                }
            }
            return null;
        }

        public static bool ComputeAOERayIntersection(ref THRay ray, THTileMapGroup tileMap, bool checkBehindRay, uint typeMask, List<int> hitTiles)
        {
            // Is the ray length zero (things like grenade blasts do this and this is valid so not an assert, just bail out)
            if (ray.mLength == 0.0f)
                return false;
            
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            // Convert the raycast into tile space. To do this, we transform the ray and direction vectors into tile space 
            // coordinates, where we end up with a scaling factor only.
            // Next we evolve the algorithm pretty much straight from Wikipedia - http://en.wikipedia.org/wiki/Bresenham's_line_algorithm
            // This takes an initial (x, y) and iterates the algorithm to figure out which tiles the line overlaps "efficiently" (only using lookups,
            // integer math, and conditionals).
            
            Vector2 endPoint = ray.mStartPoint + ray.mDirection * ray.mLength;

            // Scale the coordinates into the tile range space.
            Vector2 startPoint = ray.mStartPoint / 16.0f;
            endPoint /= 16.0f;
            
            // Convert to integers, truncating the start and end points into integral tile positions we iterate through.
            int x0 = (int)startPoint.X;
            int y0 = (int)startPoint.Y;
            int x1 = (int)endPoint.X;
            int y1 = (int)endPoint.Y;

            // Make sure we're iterating in the Y direction from the longest side - if not then we make it the longest side by transposing
            // x/y for the ray start and ray end.
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                THUtil.Swap(ref x0, ref y0);
                THUtil.Swap(ref x1, ref y1);
            }
            
            int xStepDirection = 1;
            if (x0 > x1)
                xStepDirection = -1;
                
            // One past x1, so the end tile is included in the loop whatever the step direction.
            int xEnd = x1 + xStepDirection;
                
            int yStepDirection = 1;
            if (y0 > y1)
                yStepDirection = -1;
            
            int deltaX = Math.Abs(x1 - x0);
            int deltaY = Math.Abs(y1 - y0);
            
            int y = y0;
            // A ray that stays within one tile gives 0/0 here, which is NaN; NaN never reaches 1,
            // so y just stays fixed.
            float error = (float)deltaY / deltaX;
            float errorAccumulator = 0.0f;
            
            bool hitSomething = false;
        
            // iterate from beginning to end incrementing by 1 tile size rolling back error.
            // always integral.
            for (int x = x0; x != xEnd; x += xStepDirection)
            {
                // check the tiles above and below the calculated tile to also be AOE, this addresses the
                // firepower upgrade imperfections.
                for (int i = y - 1; i < y + 2; ++i)
                {
                    int idx = -1;
                        
                    // add projection test against edge of tile and ray (need to scale by 16 to normalize against ray)
                    // accumulate all points hit into tile list
                    if (steep)                        
                    {
                        // scale index from y's x and rows of x
                        idx = x * tileMap.mWidthTiles + i;
                    }
                    else
                    {
                        // scale index from X's y and rows of y + x
                        idx = i * tileMap.mWidthTiles + x;
                    }
                    
                    // only check if in range of the tile map.
                    if (tileMap.ContainsIndex(idx))
                    {
                        // since we know the specific tile of this loop, we can check its damage conditions to see if they pass muster.
                        if (collisionTiles[idx].GetDamageableBy(typeMask))
                        {
                            Vector2 normal;
                            RectangleF tileBounds = tileMap.GetBounds(idx);
                            if (ComputeRayIntersection(ref ray, tileBounds, collisionTiles[idx], tileMap, idx, checkBehindRay, out normal) != null)
                            {
                                hitTiles.Add(idx);
                                hitSomething = true;
                            }
                        }
                    }
                }
                
                // accumulate the error in integer form by using a float
                errorAccumulator += error;
                if (errorAccumulator >= 1.0f)
                {
                    y += yStepDirection;
                    errorAccumulator -= 1;
                }
            }
            return hitSomething;
        }

        //
        // Description:
        // Computes the deepest intersection along the ray to one of the unpassable square
        // tiles. Returns bounds of the square that intersects the ray.
        public static bool ComputeDeepestRayIntersection(
            ref THRay ray, THTileMapGroup tileMap, bool checkBehindRay, 
            bool checkPassability, bool checkFlags, uint typeMask, 
            ref THCollisionResults results, bool checkStairs = false, bool ignorePlatforms = true)
        {
            // Is the ray length zero (things like grenade blasts do this and this is valid so not an assert, just bail out)
            if (ray.mLength == 0.0f)
                return false; 
                
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            
            // Convert the raycast into tile space. To do this, we transform the ray and direction vectors into tile space 
            // coordinates, where we end up with a scaling factor only.
            // Next we evolve the algorithm pretty much straight from Wikipedia - http://en.wikipedia.org/wiki/Bresenham's_line_algorithm
            // This takes an initial (x, y) and iterates the algorithm to figure out which tiles the line overlaps "efficiently" (only using lookups,
            // integer math, and conditionals).
            
            Vector2 endPoint = ray.mStartPoint + ray.mDirection * ray.mLength;

            // Scale the coordinates into the tile range space.
            Vector2 startPoint = ray.mStartPoint / 16.0f;
            endPoint /= 16.0f;

            results.mTileIndex = -1;
            
            // Convert to integers, truncating the start and end points into integral tile positions we iterate through.
            int x0 = (int)startPoint.X;
            int y0 = (int)startPoint.Y;
            int x1 = (int)endPoint.X;
            int y1 = (int)endPoint.Y;

            // Make sure we're iterating in the Y direction from the longest side - if not then we make it the longest side by transposing
            // x/y for the ray start and ray end.
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                THUtil.Swap(ref x0, ref y0);
                THUtil.Swap(ref x1, ref y1);
            }
            
            int xStepDirection = 1;
            if (x0 > x1)
                xStepDirection = -1;
                
            int xEnd = x1 + xStepDirection;
                
            int yStepDirection = 1;
            if (y0 > y1)
                yStepDirection = -1;
            
            int deltaX = Math.Abs(x1 - x0);
            int deltaY = Math.Abs(y1 - y0);
            
            int y = y0;
            float error = (float)deltaY / deltaX;
            float errorAccumulator = 0.0f;
        
            bool hitSomething = false;

            // iterate from beginning to end incrementing by 1 tile size rolling back error.
            // always integral.
            bool endedOnTileOrigin = false;
            // Starts at the ray length, so only hits within the ray count. Lower values win, and
            // negative ones are allowed when looking behind the ray.
            float lowestSolutionValue = ray.mLength;
            for (int x = x0; x != xEnd; x += xStepDirection)
            {
                // check the tile and one above and below to make sure we check all sides.
                for (int i = y - 1; i < y + 2; ++i)
                {
                    int idx = -1;
                    if (steep)                        
                    {
                        // scale index from y's x and rows of x
                        idx = x * tileMap.mWidthTiles + i;
                    }
                    else
                    {
                        // scale index from X's y and rows of y + x
                        idx = i * tileMap.mWidthTiles + x;
                    }
                    
                    if (tileMap.ContainsIndex(idx))
                    {
                        // We compute only the first deepest ray hit intersection by iterating all tiles and 
                        // checking for the lowest minimal value point of intersection.

                        // validate passability and damageable condition of tiles.
                        bool isPassable = collisionTiles[idx].GetPassable() || (collisionTiles[idx].CollisionShape == THTileCollisionShape.PLATFORM && ignorePlatforms);
                        // A tile is tested if it is solid when checking passability, or damageable
                        // by the mask when checking flags, or a stair when checking stairs.
                        if ((checkPassability && !isPassable) || 
                            (checkFlags && collisionTiles[idx].GetDamageableBy(typeMask)) || 
                            (checkStairs && collisionTiles[idx].mFlags.HasFlag(THTileFlags.FLAG_STAIR)))
                        {
                            RectangleF tileBounds = tileMap.GetBounds(idx);
                            Vector2 normal;
                            float? intersection = ComputeRayIntersection(ref ray, tileBounds, collisionTiles[idx], tileMap, idx, checkBehindRay, out normal, checkStairs);
                            if (intersection != null)
                            {
                                // we intersected with a square or line - once we have the first intersection point we're done
                                bool use = false;
                                if (intersection <= lowestSolutionValue)
                                {
                                    if (checkBehindRay)
                                    {
                                        use = true;
                                    }
                                    else
                                    {
                                        // Once we've ended on a tile origin, only take a non-negative solution.
                                        if (!endedOnTileOrigin || intersection.Value >= 0.0f)
                                        {
                                            use = true;
                                        }
                                    }
                                }
                                else if (intersection >= 0.0f && intersection <= ray.mLength)
                                {
                                    // Once the best hit so far is behind the start, a forward hit
                                    // within the ray is taken over it. After that, only
                                    // non-negative hits may replace the result.
                                    if (lowestSolutionValue < 0.0f)
                                    {
                                        // In this case we have a situation where higher solutions are both valid and desired.
                                        // This is seen with one-way tiles - once you jump above them, you can then move
                                        // just to the next tile over in the same row and not hit it. This allows for that transition
                                        // to happen without clipping. We store a flag for whether we've done this calculation, and if
                                        // we have is to make sure we don't increment past 32 pixels into the next adjacent row or to the left/right.
                                        endedOnTileOrigin = true;
                                        use = true;
                                    }
                                }
                                
                                if (use)
                                {
                                    hitSomething = true;
                                    results.mTileIndex = idx;
                                    results.mNormal = normal;
                                    results.mIntersectionPoint = intersection.Value;
                                    lowestSolutionValue = intersection.Value;
                                    results.mCollisionPos = ray.mStartPoint + ray.mDirection * results.mIntersectionPoint;
                                    results.mNewPosition = results.mCollisionPos;
                                }
                            }
                        }
                    }
                }
                
                // Returns after the first step that hits anything, so only tiles in the current
                // three-tile band compete for the nearest hit.
                if (hitSomething)
                {
                    return true;
                }

                // accumulate the error in integer form by using a float
                errorAccumulator += error;
                if (errorAccumulator >= 1.0f)
                {
                    y += yStepDirection;
                    errorAccumulator -= 1;
                }
            }
            
            return false;
        }

        //
        // Description:
        // Computes the deepest intersection along the ray to one of the unpassable square
        // tiles. Returns bounds of the square that intersects the ray. Does not check for 
        // pixel collision tiles and just returns the bounding square.
        public static bool ComputeDeepestRayIntersectionSimple(
            ref THRay ray, THTileMapGroup tileMap,
            ref float intersectionPoint, out int tileIndex)
        {
            tileIndex = -1;

            // Is the ray length zero (things like grenade blasts do this and this is valid so not an assert, just bail out)
            if (ray.mLength == 0.0f)
                return false;

            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            // Convert the raycast into tile space. To do this, we transform the ray and direction vectors into tile space 
            // coordinates, where we end up with a scaling factor only.
            // Next we evolve the algorithm pretty much straight from Wikipedia - http://en.wikipedia.org/wiki/Bresenham's_line_algorithm
            // This takes an initial (x, y) and iterates the algorithm to figure out which tiles the line overlaps "efficiently" (only using lookups,
            // integer math, and conditionals).

            Vector2 endPoint = ray.mStartPoint + ray.mDirection * ray.mLength;

            // Scale the coordinates into the tile range space.
            Vector2 startPoint = ray.mStartPoint / 16.0f;
            endPoint /= 16.0f;

            // Convert to integers, truncating the start and end points into integral tile positions we iterate through.
            int x0 = (int)startPoint.X;
            int y0 = (int)startPoint.Y;
            int x1 = (int)endPoint.X;
            int y1 = (int)endPoint.Y;

            // Make sure we're iterating in the Y direction from the longest side - if not then we make it the longest side by transposing
            // x/y for the ray start and ray end.
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                THUtil.Swap(ref x0, ref y0);
                THUtil.Swap(ref x1, ref y1);
            }

            int xStepDirection = 1;
            if (x0 > x1)
                xStepDirection = -1;

            int xEnd = x1 + xStepDirection;

            int yStepDirection = 1;
            if (y0 > y1)
                yStepDirection = -1;

            int deltaX = Math.Abs(x1 - x0);
            int deltaY = Math.Abs(y1 - y0);

            int y = y0;
            float error = (float)deltaY / deltaX;
            float errorAccumulator = 0.0f;

            bool hitSomething = false;

            float lowestSolutionValue = ray.mLength;
            for (int x = x0; x != xEnd; x += xStepDirection)
            {
                // check the tile and one above and below to make sure we check all sides.
                for (int i = y - 1; i < y + 2; ++i)
                {
                    int idx;
                    if (steep)
                    {
                        // scale index from y's x and rows of x
                        idx = x * tileMap.mWidthTiles + i;
                    }
                    else
                    {
                        // scale index from X's y and rows of y + x
                        idx = i * tileMap.mWidthTiles + x;
                    }

                    if (tileMap.ContainsIndex(idx) && !collisionTiles[idx].GetPassable() && (collisionTiles[idx].CollisionShape == THTileCollisionShape.SQUARE))
                    {
                        RectangleF tileBounds = tileMap.GetBounds(idx);
                        Vector2 normal;
                        float? intersection = ray.Intersects(tileBounds, false, out normal);
                        if (intersection != null)
                        {
                            // we intersected with a square - once we have the first intersection point we're done
                            if (intersection <= lowestSolutionValue)
                            {
                                hitSomething = true;
                                intersectionPoint = intersection.Value;
                                lowestSolutionValue = intersection.Value;
                                tileIndex = idx;
                            }
                        }
                    }
                }

                if (hitSomething)
                {
                    return true;
                }

                // accumulate the error in integer form by using a float
                errorAccumulator += error;
                if (errorAccumulator >= 1.0f)
                {
                    y += yStepDirection;
                    errorAccumulator -= 1;
                }
            }
            
            return false;
        }
        
        //
        // Description:
        // Performs a ray cast starting from tileStart to tileEnd by evolving Bresenham's Line Algorithm
        // on the input tile start / end points.
        public static bool ComputeDeepestRayIntersectionTile(
            Point tileStart, Point tileEnd, THTileMapGroup tileMap)
        {
            // Equal endpoints return false in release builds; the assert flags them in debug
            // builds.
            Debug.Assert(tileStart != tileEnd);
            if (tileStart == tileEnd)
                return false;

            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            
            // Convert to integers, truncating the start and end points into integral tile positions we iterate through.
            int x0 = tileStart.X;
            int y0 = tileStart.Y;
            int x1 = tileEnd.X;
            int y1 = tileEnd.Y;

            // Make sure we're iterating in the Y direction from the longest side - if not then we make it the longest side by transposing
            // x/y for the ray start and ray end.
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                THUtil.Swap(ref x0, ref y0);
                THUtil.Swap(ref x1, ref y1);
            }
            
            int xStepDirection = 1;
            if (x0 > x1)
                xStepDirection = -1;
                
            int xEnd = x1 + xStepDirection;
                
            int yStepDirection = 1;
            if (y0 > y1)
                yStepDirection = -1;
            
            int deltaX = Math.Abs(x1 - x0);
            int deltaY = Math.Abs(y1 - y0);
            
            int y = y0;
            float error = (float)deltaY / deltaX;
            float errorAccumulator = 0.0f;

            for (int x = x0; x != xEnd; x += xStepDirection)
            {
                int idx = -1;
                if (steep)                        
                {
                    // scale index from y's x and rows of x
                    idx = x * tileMap.mWidthTiles + y;
                }
                else
                {
                    // scale index from X's y and rows of y + x
                    idx = y * tileMap.mWidthTiles + x;
                }

                // No bounds check is made here, so both tile endpoints must lie inside the map.
                // Platforms count as open.
                if (!collisionTiles[idx].GetPassableOrPlatform())
                {
                    return true;
                }
                
                errorAccumulator += error;
                if (errorAccumulator >= 1.0f)
                {
                    y += yStepDirection;
                    errorAccumulator -= 1;
                }
            }
            return false;
        }
        
        //
        // Description:
        // Performs a ray cast starting from tileStart to tileEnd by evolving Bresenham's Line Algorithm
        // on the input tile start / end points. Checks for bounds against the tilemap indices.
        public static bool ComputeDeepestRayIntersectionTileBounds(
            Point tileStart, Point tileEnd, THTileMapGroup tileMap, Rectangle bounds)
        {
            Debug.Assert(tileStart != tileEnd);
            if (tileStart == tileEnd)
                return false;
                
            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            
            // Convert to integers, truncating the start and end points into integral tile positions we iterate through.
            int x0 = tileStart.X;
            int y0 = tileStart.Y;
            int x1 = tileEnd.X;
            int y1 = tileEnd.Y;

            // Make sure we're iterating in the Y direction from the longest side - if not then we make it the longest side by transposing
            // x/y for the ray start and ray end.
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                THUtil.Swap(ref x0, ref y0);
                THUtil.Swap(ref x1, ref y1);
            }
            
            int xStepDirection = 1;
            if (x0 > x1)
                xStepDirection = -1;
                
            int xEnd = x1 + xStepDirection;
                
            int yStepDirection = 1;
            if (y0 > y1)
                yStepDirection = -1;
            
            int deltaX = Math.Abs(x1 - x0);
            int deltaY = Math.Abs(y1 - y0);
            
            int y = y0;
            float error = (float)deltaY / deltaX;
            float errorAccumulator = 0.0f;

            for (int x = x0; x != xEnd; x += xStepDirection)
            {
                // evolve the x and y coordinates into tile indices
                int edgeX = x;
                int edgeY = y;
                if (steep)                        
                {
                    edgeX = y;
                    edgeY = x;
                }
                
                // compute bounding points of the check using the bounding rectangle with an offset
                int leftX = edgeX + bounds.X;
                int leftY = edgeY + bounds.Y;
                int rightX = edgeX + bounds.Right;
                int rightY = edgeY + bounds.Bottom;

                // handle widthTiles by using the evolved tile coordinates
                int width = tileMap.mWidthTiles;

                if (!collisionTiles[leftY * width + leftX].GetPassableOrPlatform() ||
                    !collisionTiles[leftY * width + rightX].GetPassableOrPlatform() ||
                    !collisionTiles[rightY * width + leftX].GetPassableOrPlatform() ||
                    !collisionTiles[rightY * width + rightX].GetPassableOrPlatform())
                {
                    return true;
                }
                
                errorAccumulator += error;
                if (errorAccumulator >= 1.0f)
                {
                    y += yStepDirection;
                    errorAccumulator -= 1;
                }
            }
            return false;
        }
    }
}
