/*
 * Fires a projectile that flies straight until it hits tile-map geometry, then crawls along the
 * surface at a fixed speed, turning around inner and outer corners. THWallTraceProjectile moves
 * its logical position in UpdateWallTrace. On contact, that method picks a new travel direction
 * through HandlePerpendicularCollision or HandleAngledCollision, and while attached it probes for
 * the surface beneath. A separate follow sprite draws the shot: it snaps to the logical position
 * while flying, and once attached it eases toward a point lifted off the surface by its collision
 * radius, flipping to match travel. Damage against characters is tested every frame using the
 * hidden base sprite's hit bounds, while THWallTrace creates the projectiles and keeps a toggle
 * that alternates the crawl direction of head-on landings.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THWallTraceProjectile : THProjectile
    {
        /// <summary>
        /// True once the shot has touched a surface; from then on its speed is fixed at WHEEL_SPEED
        /// along the surface.
        /// </summary>
        bool mAttached;
        /// <summary>
        /// Outward normal of the surface currently being crawled on.
        /// </summary>
        Vector2 mAttachedNormal = Vector2.UnitY;
        /// <summary>
        /// Visual copy of mSprite that is drawn in its place and smoothed separately from the
        /// logical position.
        /// </summary>
        THSprite mFollowSprite;
        Vector2 mSmoothedVelocity = Vector2.Zero;
        Vector2 mSmoothedNormal = Vector2.Zero;
        /// <summary>
        /// Collision radius of the follow sprite's current animation, used to lift it off the
        /// surface so it rests on the surface rather than centred in it.
        /// </summary>
        float mOffset;

        
        const float ATTACH_RADIUS = 0.5f;
        /// <summary>
        /// Position smoothing closes a quarter of the gap per frame.
        /// </summary>
        const float POSITION_LAG_FRAMES = 4f;
        const float ROTATION_LAG_FRAMES = 2f;
        const float WHEEL_SPEED = 3f;

        
        public THWallTraceProjectile(THWeapon weapon)
            :
            base(weapon)
        {
            mFollowSprite = mSprite.ShallowClone();
        }
        
        /// <summary>
        /// Resets attachment and smoothing so the shot starts free-flying with the projectile
        /// animation.
        /// </summary>
        public override void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
        {
         	base.Fire(character, allegiance, position, angle);
            mSmoothedVelocity = mVelocity;
            mAttached = false;
            mAttachedNormal = Vector2.UnitY;
            mSmoothedNormal = Vector2.Zero;
            mFollowSprite.PlayAnimation("WallTraceProj", true);
            mOffset = mFollowSprite.GetCurrentAnimation().GetLocalCollisionBounds().GetRadius();
            // mSprite stays hidden but still supplies the hit bounds for damage tests.
            mSprite.SetVisible(false);
            mFollowSprite.SetVisible(true);
        }

        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames);
            
            if (mIsAlive)
            {
                // Compared after the move to detect the frame on which the shot first lands.
                var previouslyAttached = mAttached;
                UpdateWallTrace(elapsedFrames);
                // On landing, the sprite switches to the crawling animation, its offset is
                // refreshed for the new radius, and the impact effect and sound play once.
                if (mAttached && (previouslyAttached == false))
                {
                    mFollowSprite.PlayAnimation("WallTrace", true);
                    mOffset = mFollowSprite.GetCurrentAnimation().GetLocalCollisionBounds().GetRadius();
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mWeapon.GetImpactName(), mPosition, mWeapon, mCharacter);
                    DalviLin.mGame.mAudio.mWallTraceSound.Play();
                }
            
                // Smoothing starts only on the frame after landing, so the landing frame first
                // snaps the sprite to the contact point.
                if (mAttached && previouslyAttached)
                {
                    var curPos = mFollowSprite.GetPosition();
                    var curAngle = mFollowSprite.GetAngle();
                    var targetPos = mPosition;
                    var targetVelocity = mVelocity;
				    var targetNormal = mAttachedNormal;

                    var interp = 1f;
                    var t = 1f;
                    
                    interp = 0.5f;
                    t = elapsedFrames * interp;
                    // At one frame per update t is 0.5, so the smoothed normal moves halfway to
                    // the surface normal each frame. On the first smoothing frame after Fire the
                    // smoothed normal is still zero, so the blend normalises to exactly the target
                    // normal.
                    mSmoothedNormal = t * targetNormal + (1 - t) * mSmoothedNormal;
                    mSmoothedNormal.Normalize();

                    // Places the sprite centre one radius out along the smoothed normal.
                    targetPos = targetPos + mSmoothedNormal * mOffset;

                    interp = (1 / POSITION_LAG_FRAMES);
                    t = elapsedFrames * interp;
                    // Eases a quarter of the way toward the target each frame, so the sprite
                    // trails the logical position around corners.
                    var newPos = t * targetPos + (1 - t) * curPos;

                    interp = 0.5f;
                    t = elapsedFrames * interp;
                    mSmoothedVelocity = t * targetVelocity + (1 - t) * mSmoothedVelocity;
                    
                    var dir = Vector2.Normalize(mSmoothedVelocity);
                    
                    var angle = THUtil.GetAngleFromVector(dir);
                    // A tangent made by turning the smoothed normal a quarter turn; moving along
                    // it leaves the sprite unflipped, and moving the other way mirrors it.
                    var cross = new Vector2(-mSmoothedNormal.Y, mSmoothedNormal.X);
                    if (Vector2.Dot(dir, cross) > 0)
                    {
                        mFollowSprite.SetFlip(SpriteEffects.None);
                    }
                    else
                    {
                        mFollowSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    mFollowSprite.SetPosition(newPos);
                }
                else
                {
                    // While flying, or on the landing frame, the sprite sits exactly on the
                    // logical position.
                    mFollowSprite.SetPosition(mPosition);
                }
                
                mFollowSprite.Update(elapsedFrames);
                
                var characterCollisionResult = new THCollisionResults();
                // Hits use mSprite's bounds at the logical position, not the smoothed follow
                // sprite.
                var damageResult = mWeapon.ComputeCharacterCollisionAndDamage(mCharacter, mAllegiance, mSprite.GetWorldHitBounds(), ref characterCollisionResult);
                if (damageResult != THDamageResult.NONE)
                {
                    var collisionDirs = characterCollisionResult.mCollisionDirs;
                    var followRect = mFollowSprite.GetWorldCollisionBounds().CreateBoundingRect();
                    Vector2 bulletExplosionCenter = followRect.Center;
                    // Moves the detonation point to the edge of the follow sprite's bounding rect
                    // that faces the hit. Right wins over Left and Bottom over Top if both are
                    // set, and an axis with no flag stays centred.
                    if ((collisionDirs & THCollisionDirs.Right) != 0)
                    {
                        bulletExplosionCenter.X = followRect.Right;
                    }
                    else if ((collisionDirs & THCollisionDirs.Left) != 0)
                    {
                        bulletExplosionCenter.X = followRect.Left;
                    }
                    if ((collisionDirs & THCollisionDirs.Bottom) != 0)
                    {
                        bulletExplosionCenter.Y = followRect.Bottom;
                    }
                    else if ((collisionDirs & THCollisionDirs.Top) != 0)
                    {
                        bulletExplosionCenter.Y = followRect.Top;
                    }
                    Detonate(bulletExplosionCenter, damageResult, characterCollisionResult.mCharacter);
                }
            }
            else
            {
                // A dead projectile hides its follow sprite and seeds both smoothing values from
                // its current velocity.
                mFollowSprite.SetVisible(false);
                mSmoothedVelocity = mVelocity;
                mSmoothedNormal = Vector2.Normalize(mVelocity);
            }
        }
        
        /// <summary>
        /// Moves the logical position one step and updates mVelocity, mAttached and
        /// mAttachedNormal. The starting point is also collision-tested, but only before the shot
        /// has been rendered once.
        /// </summary>
        internal void UpdateWallTrace(float elapsedFrames)
        {
            var dir = Vector2.Normalize(mVelocity);
            var testStart = !mRenderedOnce;
            var results = new THCollisionResults(mPosition, mVelocity, elapsedFrames);
            var collided = THPhysics.ComputeMovingPointCollision(mPosition, mVelocity, elapsedFrames, DalviLin.GetGameplay().GetCurrentTileMapGroup(), testStart, true,
                                        false, mWeapon.GetDamageTypeMask(), out results);
            
            var newPos = results.mNewPosition;
            if (collided)
            {
                newPos = results.mCollisionPos;
                // A normal exactly opposite the travel direction is a head-on hit, where both
                // tangents are equally close, so a separate rule picks the direction.
                if (THUtil.IsEqualFloat(Vector2.Dot(results.mNormal, dir), -1))
                {
                    dir = HandlePerpendicularCollision(ref results);
                }
                else
                {
                    dir = HandleAngledCollision(ref results);
                }
                // Any contact attaches the shot, and the contact normal becomes the surface it now
                // follows.
                mAttachedNormal = results.mNormal;
                mAttached = true;
            }
            else if (mAttached)
            {
                // When attached with no contact this step, a 0.5-unit ray is cast from the new
                // position into the surface to check the shot is still on it.
                var backwardsDir = -mAttachedNormal;
                var checkPos = newPos;
                var checkEnd = newPos + backwardsDir * 0.5f;
                var ray = new THRay(checkPos, checkEnd);
                var rayResults = new THCollisionResults(mPosition, mVelocity, elapsedFrames);
                var rayCollided = THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, DalviLin.GetGameplay().GetCurrentTileMapGroup(), false, true, false, 0,
                    ref rayResults, false, true);
                if (rayCollided)
                {
                    newPos = rayResults.mCollisionPos;
                    var normal = rayResults.mNormal;
                    var perp = new Vector2(-normal.Y, normal.X);
                    var perp2 = new Vector2(normal.Y, -normal.X);
                    // Still on a surface, the shot snaps to it and takes whichever tangent of the
                    // hit normal lies closer to its current direction, so it keeps its heading
                    // over slope changes.
                    if (Vector2.Dot(dir, perp) > Vector2.Dot(dir, perp2))
                    {
                        dir = perp;
                    }
                    else
                    {
                        dir = perp2;
                    }
                    mAttachedNormal = rayResults.mNormal;
                }
                else
                {
                    // Nothing beneath means the shot ran off an outer edge. Its old direction
                    // becomes the new normal and it turns into the old surface, wrapping round the
                    // corner. Example: moving (1,0) on normal (0,-1), it then moves (0,1) with
                    // normal (1,0).
                    mAttachedNormal = dir;
                    dir = backwardsDir;
                }
            }

            if (mAttached)
            {
                // Speed is fixed at WHEEL_SPEED once attached; a free-flying shot keeps its
                // existing velocity.
                mVelocity = dir * WHEEL_SPEED;
            }

            mPosition = newPos;
        }
        
        /// <summary>
        /// Picks the crawl direction for a head-on hit.
        /// </summary>
        public Vector2 HandlePerpendicularCollision(ref THCollisionResults results)
        {
            var normal = results.mNormal;
            var dir = Vector2.Normalize(mVelocity);
            if (!mAttached)
            {
                // Mostly horizontal travel picks the tangent from the travel sign. Moving +X into
                // normal (-1,0), or -X into normal (1,0), both yield (0,-1).
                if (Math.Abs(dir.X) > Math.Abs(dir.Y))
                {
                    if (dir.X > 0)
                    {
                        dir.X = -normal.Y;
                        dir.Y = normal.X;
                    }
                    else if (dir.X < 0)
                    {
                        dir.X = normal.Y;
                        dir.Y = -normal.X;
                    }
                }
                else
                {
                    // Mostly vertical travel has no preferred side, so the character's facing
                    // picks the tangent.
                    if (dir.Y < 0)
                    {
                        if (mCharacter.GetFacing() == THFacingDirs.Left)
                        {
                            dir.X = -normal.Y;
                            dir.Y = normal.X;
                        }
                        else
                        {
                            dir.X = normal.Y;
                            dir.Y = -normal.X;
                        }
                    }
                    else if (dir.Y > 0)
                    {
                        if (mCharacter.GetFacing() == THFacingDirs.Left)
                        {
                            dir.X = normal.Y;
                            dir.Y = -normal.X;
                        }
                        else
                        {
                            dir.X = -normal.Y;
                            dir.Y = normal.X;
                        }
                    }
                }

                // Each call toggles the weapon's shared flag, so successive free-flying head-on
                // landings alternate between reversing and keeping the chosen direction.
                if (((THWallTrace)mWeapon).DoAlternate())
                {
                    dir = -dir;
                }
            }
            else
            {
                // A head-on hit while already attached is an inner corner, so the shot climbs the
                // new wall by travelling along the old surface's normal.
                dir = mAttachedNormal;
            }
            return dir;
        }

        /// <summary>
        /// Picks the crawl direction for a glancing hit as one of the two tangents of the contact
        /// normal.
        /// </summary>
        public Vector2 HandleAngledCollision(ref THCollisionResults results)
        {
            var normal = results.mNormal;
            var dir = Vector2.Normalize(mVelocity);
            if (!mAttached)
            {
                
                // When free-flying, the tangent closer to the travel direction is kept.
                var perp = new Vector2(-normal.Y, normal.X);
                var perp2 = new Vector2(normal.Y, -normal.X);
                if (Vector2.Dot(dir, perp) > Vector2.Dot(dir, perp2))
                {
                    dir = perp;
                }
                else
                {
                    dir = perp2;
                }
            }
            else
            {
                var perp = new Vector2(-normal.Y, normal.X);
                var perp2 = new Vector2(normal.Y, -normal.X);
                // If attached and the new normal faces against the old one, the farther tangent is
                // taken; otherwise the closer one is used.
                if (Vector2.Dot(normal, mAttachedNormal) < 0)
                {
                    if (Vector2.Dot(dir, perp) > Vector2.Dot(dir, perp2))
                    {
                        dir = perp2;
                    }
                    else
                    {
                        dir = perp;
                    }
                }
                else if (Vector2.Dot(dir, perp) > Vector2.Dot(dir, perp2))
                {
                    dir = perp;
                }
                else
                {
                    dir = perp2;
                }
            }
            return dir;
        }
        
        /// <summary>
        /// The base draw handles the hidden mSprite; the follow sprite is what actually shows.
        /// </summary>
        internal override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);
            mFollowSprite.Draw(spriteBatch);
        }
    }
    [THFactory(typeof(THWallTrace))]
    class THWallTrace : THWeapon
    {

        /// <summary>
        /// Shared by every projectile this weapon creates; see DoAlternate.
        /// </summary>
        bool mAlternate = false;
        public THWallTrace(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            :
            base(content, weaponData, spriteData, texture)
        {
        }

        /// <summary>
        /// Flips the flag and returns its new value, so consecutive calls return true, false, true
        /// and so on.
        /// </summary>
        public bool DoAlternate()
        {
            mAlternate = !mAlternate;
            return mAlternate;
        }

        public override THProjectile CreateProjectile()
        {
            return new THWallTraceProjectile(this);
        }

        /// <summary>
        /// Registers Create under "WallTrace" so the weapon factory can build this class by that
        /// name.
        /// </summary>
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("WallTrace", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THWallTrace(content, weaponData, spriteData, texture);
        }
    }
}
