/*
 * Runs one projectile from launch to removal. Fire launches it. Update moves it, tests tiles,
 * flagged tiles and characters through the weapon, and decides whether it bounces, stops or
 * detonates. Draw renders it, and removal waits until the projectile is both dead and drawn at
 * least once, so one that dies on its first frame still appears. One object can be fired again
 * because Fire resets its life, age and motion. Damageable projectiles own a companion NPC in the
 * room, which is killed when the projectile dies or is fired again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;

namespace WelveRex
{
    class THProjectile
    {
        private float mTimeScale = 1.0f;
        public Vector2 mAcceleration = Vector2.Zero;
        public THWeapon mWeapon;
        public THCharacter mCharacter;
        public THAllegiance mAllegiance = THAllegiance.FRIEND;
        
        /// <summary>
        /// Companion NPC linked back to this projectile, created only when the weapon marks
        /// projectiles as damageable.
        /// </summary>
        private THProjectileNPC mProjectileNPC;

        public Vector2 mPosition;
        public Vector2 mVelocity;
        protected float mAngle;
        private float mAge;
        protected THSprite mSprite;
        protected bool mIsAlive;
        /// <summary>
        /// Set by Draw, and read both by ShouldRemove and as a flag passed to the swept tile tests.
        /// </summary>
        protected bool mRenderedOnce;
        
        internal THProjectile(THWeapon weapon)
        {
            mWeapon = weapon;
            mSprite = new THSprite(weapon.mSpriteData, weapon.mSpriteTexture);
            mSprite.PlayAnimation(mWeapon.GetProjectileAnimation(), true);

            // Constructed dead; nothing moves or collides until Fire is called.
            mIsAlive = false;
            mAge = 0;
        }

        public virtual void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
        {
            mCharacter = character;
            mAllegiance = allegiance;
            mSprite.SetPosition(position);
            mSprite.SetVisible(true);
            mSprite.SetTint(mWeapon.GetProjectileTint());
            mSprite.SetScale(mWeapon.GetProjectileScale());

            mIsAlive = true;
            mRenderedOnce = false;
            mAge = 0;
            mTimeScale = 1.0f;

            mPosition = position;
            
            float speed = mWeapon.GetProjectileSpeed();
            
            // Gravity sets only the Y acceleration, so the X part keeps whatever SetAcceleration
            // last gave it.
            mAcceleration.Y = mWeapon.GetGravity();
            mVelocity = THUtil.GetVectorFromAngle(angle) * speed;


            // Only shots with a horizontal component take the owner's X velocity. A purely
            // vertical shot gains the owner's Y velocity only when both move the same way: a shot
            // of (0, -8) with owner Y of -3 becomes (0, -11), but owner Y of +3 leaves it at (0,
            // -8).
            if (mWeapon.mWeaponData.mInheritVelocity && mWeapon.mWeaponData.mOwnerType != THOwnerType.NPC
                && mCharacter != null)
            {
                if (!THUtil.IsEqualFloat(mVelocity.X, 0.0f))
                {
                    mVelocity.X += mCharacter.GetVelocity().X;
                }
                else if (!THUtil.IsEqualFloat(mVelocity.Y, 0.0f))
                {
                    if ((mVelocity.Y > 0.0f && mCharacter.GetVelocity().Y > 0.0f)
                        || (mVelocity.Y < 0.0f && mCharacter.GetVelocity().Y < 0.0f))
                    {
                        mVelocity.Y += mCharacter.GetVelocity().Y;
                    } 
                }
            }

            if (mWeapon.mWeaponData.mAngleAligned)
            {
                mAngle = angle;
                mSprite.SetAngle(angle);
            }

            // Runs after angle alignment, so a weapon with both flags shows the velocity angle on
            // the sprite while mAngle keeps the fire angle.
            if (mWeapon.mWeaponData.mVelocityAligned && mVelocity != Vector2.Zero)
            {
                float sAngle = THUtil.GetAngleFromVector(Vector2.Normalize(mVelocity));
                mSprite.SetAngle(sAngle);
            }

            if (mWeapon.IsProjectileDamageable())
            {
                // A previous shot's companion is killed before a new one is made, so each
                // projectile object has at most one living companion.
                if (mProjectileNPC != null && mProjectileNPC.IsAlive())
                {
                    mProjectileNPC.Die();
                }

                mProjectileNPC = (THProjectileNPC)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetContent(), null, "ProjectileNPC",
                    mPosition, false, false);

                mProjectileNPC.SetProjectile(this);
                
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mProjectileNPC);
            }
        }

        internal Vector2 GetPosition()
        {
            return mPosition;
        }

        internal THSprite GetSprite()
        {
            return mSprite;
        }

        public virtual void OnRoomExit()
        {
            Die();
        }

        internal bool IsDestroyed()
        {
            return !mIsAlive;
        }

        internal void SetAcceleration(Vector2 acceleration)
        {
            mAcceleration = acceleration;
        }

        /// <summary>
        /// True only after the projectile has died and also been drawn at least once.
        /// </summary>
        internal bool ShouldRemove()
        {
            return (!mIsAlive && mRenderedOnce);
        }

        internal void SetTimeScale(float timeScale)
        {
            mTimeScale = timeScale;
        }

        public virtual void Update(float elapsedFrames)
        {
            if (IsDestroyed())
            {
                return;
            }

            THWeaponData weaponData = mWeapon.mWeaponData;
            
            // Since heavy weapons freeze enemies, we actually want 
            // to make the projectile speed up
            if (mCharacter != null && mCharacter.GetTimeScale() != 1.0f)
            {
                // The owner's time scale and the projectile's own scale multiply; for example, 0.5
                // and 2.0 leave elapsed frames unchanged.
                elapsedFrames *= mCharacter.GetTimeScale();
            }

            elapsedFrames *= mTimeScale;

            // Age counts scaled frames, so the lifespan stretches under slowdown.
            mAge += elapsedFrames;

            if (mWeapon.ProjectileHasLifeSpan())
            {
                // Lifespan expiry ends the frame before any movement or collision.
                if (mAge >= mWeapon.GetProjectileLifeSpan())
                {
                    mWeapon.OnProjectileAgeDeath();
                    AgeDeath();
                    return;
                }
            }

            // Calc forces
            if (!weaponData.mBypassPhysics)
            {
                // Accel
                Vector2 deltaV = mAcceleration * elapsedFrames;
                mVelocity += deltaV;

                // Terminal speed limit
                float speed = mVelocity.Length();
                // Clamps the magnitude but keeps the direction: velocity (12, 16) has speed 20,
                // and a limit of 15 turns it into (9, 12).
                if (speed != 0.0f && speed > weaponData.mMaxProjectileSpeed)
                {
                    Vector2 dir = mVelocity / speed;
                    speed = weaponData.mMaxProjectileSpeed;
                    mVelocity = dir * speed;
                }
            }

            // Collision checks
            uint damageTypeMask = mWeapon.GetDamageTypeMask();
            bool hitSomething = false;
            bool hitTile = false;
            bool damagedTile = false;
            bool hitCharacter = false;
            THCollisionDirs entireCollision = THCollisionDirs.None;
            // Starts as the unmoved position and velocity. With mBypassPhysics set, nothing below
            // assigns mPosition, so the projectile only moves where other code sets mPosition.
            THCollisionResults tileCollision = new THCollisionResults(mPosition, mVelocity, elapsedFrames);
            
            // Collision checks
            RectangleF collisionBounds = mSprite.GetScaledLocalBounds().CreateBoundingRect();
            // Width over height picks the tile test. At 2 or more, for example 32 by 8 bounds, a
            // line across the width is swept; otherwise a single point is swept.
            float projectileAspect = collisionBounds.Width / collisionBounds.Height;
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            // True until the first Draw.
            bool movingIntoRoomAgainst = !mRenderedOnce;
            THDamageResult damageResult = THDamageResult.NONE;

            if (!weaponData.mBypassPhysics)
            {
                if (weaponData.mCollidesWithTiles)
                {
                    // Detonate machinery will cause the weapon to detonate only once it 
                    // hits ground level.  Otherwise, the weapon will bounce based on the tile 
                    // hit
                    if (weaponData.mDetonateOnCollision)
                    {
                        if (projectileAspect >= 2.0f)
                        {
                            hitTile = THPhysics.ComputeMovingLineCollision(mPosition, mVelocity, collisionBounds.X,
                                collisionBounds.Width, elapsedFrames, tileMapGroup, movingIntoRoomAgainst,
                                true, false, damageTypeMask, out tileCollision, true);
                        }
                        else
                        {
                            hitTile = THPhysics.ComputeMovingPointCollision(mPosition, mVelocity, elapsedFrames, tileMapGroup,
                                movingIntoRoomAgainst, true, false, damageTypeMask, out tileCollision, true);
                        }
                    }
                    else
                    {
                        // Tile colliders that do not detonate sweep the full collision rectangle
                        // instead.
                        RectangleF localBounds = mSprite.GetLocalCollisionBounds().CreateBoundingRect();
                        hitTile = THRectanglePhysics.ComputeCollision(tileMapGroup, mPosition, localBounds,
                            mVelocity, elapsedFrames, false, true, out tileCollision);
                    }

                    if (hitTile)
                    {
                        damageResult |= THDamageResult.HIT_PLAIN_TILE;

                        hitSomething = true;
                        entireCollision |= tileCollision.mCollisionDirs;
                    }
                }
                else
                {
                    // Without tile collision the move is a plain step of position plus velocity
                    // times elapsed frames.
                    tileCollision.mNewPosition = mPosition + (mVelocity * elapsedFrames);
                    tileCollision.mNewVelocity = mVelocity;
                }
            }

            bool hitFlaggedTile = false;
            if (mWeapon.mWeaponData.mProjectileCausesDamage)
            {
                THCollisionResults flagCollision;

                if (projectileAspect >= 2.0f && !weaponData.mForceFullCollisionOnFlaggedTiles)
                {
                    hitFlaggedTile = THPhysics.ComputeMovingLineCollision(mPosition, mVelocity, collisionBounds.X,
                        collisionBounds.Width, elapsedFrames, tileMapGroup, movingIntoRoomAgainst, false,
                        true, damageTypeMask, out flagCollision, true);
                }
                else
                {
                    hitFlaggedTile = THRectanglePhysics.ComputeMovingRectToFlaggedTileCollision(tileMapGroup, mPosition,
                        mSprite.GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, damageTypeMask,
                        out flagCollision);
                }

                // Still need to respect bounce/stop
                if (hitFlaggedTile)
                {
                    // A flagged hit only replaces the tile result for weapons that collide with
                    // tiles or detonate. For weapons that ignore enemies, it keeps the tile pass's
                    // position, and it also keeps the incoming velocity when both tests hit the
                    // same tile.
                    if (weaponData.mCollidesWithTiles || weaponData.mDetonateOnCollision)
                    {
                        if (!weaponData.mCollidesWithEnemies)
                        {
                            flagCollision.mNewPosition = tileCollision.mNewPosition;
                            if (flagCollision.mTileIndex == tileCollision.mTileIndex)
                            {
                                // Continue along path
                                flagCollision.mNewVelocity = mVelocity;
                            }
                            else
                            {
                                flagCollision.mNewVelocity = tileCollision.mNewVelocity;
                            }
                        }

                        tileCollision = flagCollision;
                        hitTile = true;
                        hitSomething = true;
                        entireCollision |= tileCollision.mCollisionDirs;
                    }

                    // The flagged tile is damaged whether or not it counts as a collision.
                    THDamageResult resultTile = DalviLin.GetGameplay().GetCurrentRoom().DamageTile(flagCollision.mTileIndex, mWeapon);

                    if (resultTile != THDamageResult.NONE)
                    {
                        damageResult |= resultTile;
                        
                        damagedTile = true; 
                        
                        // Outcome of damage to a weapon stopper is the same as 
                        // not hitting anything
                        hitSomething = false;
                    }
                }
            }

            // Process
            if (!weaponData.mBypassPhysics)
            {
                // Takes the position from the chosen collision result, or from the plain step when
                // tiles are ignored.
                mPosition = tileCollision.mNewPosition;
                if (hitTile)
                {
                    if (damagedTile)
                    {
                        if (!weaponData.mCollidesWithEnemies)
                        {
                            // Stop before ploinking continuing along path
                            mVelocity = tileCollision.mNewVelocity;
                        }
                        else
                        {
                            // Die against character
                            mVelocity = Vector2.Zero;
                        }
                    }
                    else
                    {
                        if (weaponData.mReflect)
                        {
                            // Mirrors the velocity across the surface normal: (3, 4) against
                            // normal (0, -1) gives a dot product of -4 and becomes (3, -4).
                            Vector2 reflectedVelocity = mVelocity - (tileCollision.mNormal * 2.0f * Vector2.Dot(mVelocity, tileCollision.mNormal));
                            mVelocity = reflectedVelocity;

                            DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mWeapon.GetImpactName(), 
                                tileCollision.mCollisionPos, mWeapon, mCharacter);
                        }
                        else
                        {
                            mVelocity = Vector2.Zero;
                        }
                    }
                }
                else
                {
                    mVelocity = tileCollision.mNewVelocity;
                }
            }

            if (weaponData.mVelocityAligned && mVelocity != Vector2.Zero)
            {
                float ySAngle = THUtil.GetAngleFromVector(Vector2.Normalize(mVelocity));
                mSprite.SetAngle(ySAngle);
            }

            mSprite.SetPosition(mPosition);

            // Determine if we've gone off screen
            if (!hitTile)
            {
                // From here on, hitTile also means the projectile has left the widened view or the
                // room, which can trigger detonation below.
                RectangleF spriteVisualAABB = mSprite.GetVisualBounds();

                if (mCharacter is THHero)
                {
                    // Only hero shots are bound to the camera view, widened by 120 and 68. Every
                    // projectile is also tested against the room bounds.
                    RectangleF heroScreenAABB = (RectangleF)DalviLin.GetGameplay().GetCamera().GetPixelBounds();
                    heroScreenAABB.Inflate(120, 68);

                    // To be safe, give an extra range when character fires            
                    hitTile = !heroScreenAABB.Intersects(spriteVisualAABB);
                }

                // Also stop once we've left the room
                if (!hitTile)
                {
                    hitTile = !((RectangleF)DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds()).Intersects(spriteVisualAABB);
                }
            }

            if (mWeapon.mWeaponData.mProjectileCausesDamage)
            {
                THCollisionResults charCollision = new THCollisionResults();
                // A character hit replaces the tile result, so detonation below uses the character
                // collision's position and character.
                THDamageResult result = mWeapon.ComputeCharacterCollisionAndDamage(mCharacter, mAllegiance, 
                    mSprite.GetWorldHitBounds(), ref charCollision);
                if (result != THDamageResult.NONE)
                {
                    damageResult |= result;
                    hitTile = true;
                    hitCharacter = true;
                    entireCollision |= charCollision.mCollisionDirs;

                    tileCollision = charCollision;
                }
            }

            if (hitTile && mWeapon.mWeaponData.mDetonateOnCollision)
            {
                // Detonation is skipped for reflecting or physics-bypassing weapons unless a
                // character or damaged tile was hit. It is also skipped for weapons that ignore
                // enemies when a character or damaged tile was hit but no plain tile collision
                // counts.
                bool exitEarly = false;
                
                // Reflecting or physics-bypassing weapons only detonate on a character or a damaged tile
                if ((weaponData.mReflect || weaponData.mBypassPhysics) && !(hitCharacter || damagedTile))
                {
                    exitEarly = true;
                }
                else if ((hitCharacter || damagedTile) && !hitSomething && !weaponData.mCollidesWithEnemies)
                {
                    exitEarly = true;
                }
                
                if (!exitEarly)
                {
                    // Detonation occurs at the wall
                    Vector2 collisionPos = tileCollision.mCollisionPos;
                    Detonate(collisionPos, damageResult, tileCollision.mCharacter);
                }
            }
            
            // The sprite animation advances by scaled frames even on the frame the projectile
            // detonates.
            mSprite.Update(elapsedFrames);
        }

        public virtual void Detonate(Vector2 position, THDamageResult damageResult, THCharacter damagedCharacter = null)
        {
            mWeapon.PlayImpact(position, damageResult, mCharacter, damagedCharacter);
        
            Die();
        }

        public virtual void Die()
        {
            // Calls after the first do nothing, so the companion is killed only once.
            if (mIsAlive)
            {
                mIsAlive = false;
                
                if (mProjectileNPC != null && mProjectileNPC.IsAlive())
                {
                    mProjectileNPC.Die();
                }
            }
        }

        public virtual void AgeDeath()
        {
            // The death explosion causes damage only when the weapon data asks for it, and the
            // distortion effect is added only when graphics detail is above 0.
            THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mWeapon.GetProjectileDeathExplosionName(), mPosition, mWeapon, mCharacter);
            if (explosion != null && mWeapon.mWeaponData.mExplosionCausesDamage)
            {
                explosion.SetCausesDamage(true);
            }

            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
            {
                DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mWeapon.GetImpactDistortionName(), 
                    mPosition, mWeapon, mCharacter);
            }
            
            Die();
        }

        internal virtual void DrawLighting(SpriteBatch spriteBatch)
        { 
        }

        internal virtual void Draw(SpriteBatch spriteBatch)
        {
            // Marks the first render so that ShouldRemove can release the projectile once it dies.
            mRenderedOnce = true;

            mSprite.SetPosition(mPosition);

            mSprite.Draw(spriteBatch);
        }
    }
}
