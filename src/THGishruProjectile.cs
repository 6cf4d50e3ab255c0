/*
 * Moves the thrown Gishru projectile out and back to the hero. It leaves at the weapon's
 * projectile speed, coasts, then decelerates to a stop and returns to the hero's "Weapon"
 * attachment, dying once close enough; hitting a tile or a character it does not kill also ends
 * the outward leg. Holding the weapon's action gives turbo, which forces the return at
 * TURBO_SPEED, lets LockPosition steer it, doubles the weapon's damage and drives the weapon's
 * particle spawner and turbo sound. Die calls THGishru.OnCatch so the weapon can throw again.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THGishruProjectile : THProjectile
    {
        THGishru mGishru;

        /// <summary>
        /// Frames flown so far at constant speed; deceleration starts once this reaches
        /// mNonAcceleratingFrames.
        /// </summary>
        protected float mNonAcceleratingFrameCount;
        protected float mNonAcceleratingFrames = 64;
        /// <summary>
        /// Current speed scalar: falls during DEPARTING and rises toward the cap during RETURNING.
        /// </summary>
        protected float mRubberBandSpeed;
        protected float mRubberBandAcceleration = .1f;
        /// <summary>
        /// Countdown to the next whoosh sound while not in turbo.
        /// </summary>
        protected float mWooshFrameCount;

        protected const float BASE_SPEED = 4;
        protected const float BASE_RUBBER_BAND_ACCELERATION = .1f;
        /// <summary>
        /// Per-frame pull toward the hero used in turbo when no steering input is given.
        /// </summary>
        protected const float GRAVITATIONAL_ACCELERATION = .9f;
        /// <summary>
        /// Share of the unsteered turbo velocity taken from the gravity-style velocity; the
        /// remaining 5% points straight at the hero.
        /// </summary>
        protected const float GRAVITATIONAL_PERCENT = .95f;
        /// <summary>
        /// Share of the steered turbo velocity taken from the player's direction; the remaining 10%
        /// is the rubber-band pull.
        /// </summary>
        protected const float USER_PERCENT = .9f;
        protected const float FRAMES_PER_WHOOSH = 12;
        private const float BASE_THROW_DISTANCE = 128;

        protected bool mTurbo;
        protected const float TURBO_SPEED = 6;

        /// <summary>
        /// DEPARTING while flying out, RETURNING on the way back; THGishru reads it to drop
        /// knockback.
        /// </summary>
        protected THGishruState mState;

        public THGishruProjectile(THWeapon weapon)
            : base(weapon)
        {
            mGishru = (THGishru)weapon;
            // Derived so deceleration covers the last 80 units of a throw of 128 × speed / 4. With
            // speed 4: acceleration = 16 / 160 = 0.1 per frame, coasting = 128 − 80 = 48 units
            // lasting 48 / 4 = 12 frames. Below speed 2.5 the coast length is negative and
            // deceleration starts on the first update.
            float distanceTillAcceleratingStops = 80;
            float speed = weapon.GetProjectileSpeed();
            mRubberBandAcceleration = (speed * speed) / (2 * distanceTillAcceleratingStops);
            float nonAcceleratingDistance = BASE_THROW_DISTANCE * (speed / 4) - distanceTillAcceleratingStops;
            mNonAcceleratingFrames = nonAcceleratingDistance / speed;
        }

        public override void Die()
        {
            // Stops turbo animation and sound, then lets the weapon reset its throw state before
            // the base removes the projectile.
            EndTurbo();
            ((THGishru)mWeapon).OnCatch();
            base.Die();
        }

        public override void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
        {
            base.Fire(character, allegiance, position, angle);
            // The throw starts at full projectile speed; the first whoosh plays after 12 frames.
            mRubberBandSpeed = mWeapon.GetProjectileSpeed();
            mWooshFrameCount = FRAMES_PER_WHOOSH;
            mNonAcceleratingFrameCount = 0;
            mState = THGishruState.DEPARTING;
            THSprite characterSprite = (THSprite)mCharacter.GetSprite();
            mSprite.SetFlip(characterSprite.GetFlip());
            // Matches the hero's flip and the frame named by the hero's "Weapon" attachment, which
            // must exist for its sprite index to be read.
            THAttachmentPointData attachment = characterSprite.GetAttachment("Weapon");
            mSprite.SetFrameIndex(attachment.mSpriteIndex);
        }

        protected virtual void BeginTurbo()
        {
            // Turbo switches straight to the return leg, even while flying out, and aims the
            // velocity at the hero's weapon point at TURBO_SPEED.
            mState = THGishruState.RETURNING;
            mTurbo = true;
            Vector2 toMuzzle = mCharacter.GetSprite().GetAttachmentPoint("Weapon") - mPosition;
            float distanceToMuzzle = toMuzzle.Length();
            Vector2 toMuzzleDir = toMuzzle / distanceToMuzzle;
            mRubberBandSpeed = TURBO_SPEED;
            mVelocity = toMuzzleDir * mRubberBandSpeed;
            mGishru.GetTurboSound().Play(mPosition);
            mSprite.PlayAnimation("GishruTurbo", false);
        }

        protected virtual void EndTurbo()
        {
            mTurbo = false;
            // Restores the normal projectile animation and fades the turbo loop.
            mSprite.PlayAnimation(mWeapon.GetProjectileAnimation(), false);
            mGishru.GetTurboSound().FadeOut();
        }

        internal bool IsTurbo()
        {
            return mTurbo;
        }

        internal THGishruState GetState()
        {
            return mState;
        }

        public override void Update(float elapsedFrames)
        {
            // A destroyed projectile does nothing further.
            if (IsDestroyed())
            {
                return;
            }

            THHero hero = (THHero)mCharacter;
            uint damageTypeMask = mWeapon.GetDamageTypeMask();

            bool hitTile = false;
            THCollisionResults collisionResults = new THCollisionResults(mPosition, mVelocity, elapsedFrames, THCollisionDirs.None);
            THTileMapGroup tileMaps = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            // Start-position overlaps are ignored until the projectile has been drawn once.
            bool ignoreStartOverlaps = !mRenderedOnce;
            THDamageResult damageResult = THDamageResult.NONE;
            bool playedImpactEffect = false;

            THWeaponData weaponData = mWeapon.mWeaponData;
            THInputActions inputAction = mWeapon.GetAction();
            // A fresh press starts turbo from any state; holding keeps turbo on only after
            // departure; without the action held turbo is off, and the release frame also ends the
            // turbo animation and sound.
            if (DalviLin.GetGameplay().GetHero().GetInput().ActionDown(inputAction))
            {
                if (DalviLin.GetGameplay().GetHero().GetInput().ActionDepressed(inputAction))
                {
                    BeginTurbo();
                }
                else if(mState != THGishruState.DEPARTING)
                {
                    mTurbo = true;
                }
            }
            else
            {
                mTurbo = false;
                if (DalviLin.GetGameplay().GetHero().GetInput().ActionReleased(inputAction))
                {
                    EndTurbo();
                }
            }

            switch (mState)
            {
                case THGishruState.DEPARTING:
                    mNonAcceleratingFrameCount += elapsedFrames;
                    // Coasts at full speed until the counter reaches mNonAcceleratingFrames, then
                    // loses mRubberBandAcceleration per frame.
                    if (mNonAcceleratingFrameCount >= mNonAcceleratingFrames)
                    {
                        mRubberBandSpeed -= mRubberBandAcceleration * elapsedFrames;
                        // Once speed goes negative the outward leg ends: holding the action starts
                        // a turbo return, otherwise it stops dead and returns; the break skips
                        // movement this frame.
                        if (mRubberBandSpeed < 0)
                        {
                            if (hero.GetInput().ActionDown(inputAction))
                            {
                                BeginTurbo();
                            }
                            else
                            {
                                mRubberBandSpeed = 0;
                                mVelocity = Vector2.Zero;
                                mState = THGishruState.RETURNING;
                            }
                            break;
                        }
                    }

                    // Re-scales the current direction to the current speed, so deceleration
                    // shortens steps without turning.
                    Vector2 velocityDir = Vector2.Normalize(mVelocity);
                    mVelocity = velocityDir * mRubberBandSpeed;

                    bool hitSomething = false;
                    hitTile = THPhysics.ComputeMovingPointCollision(mPosition, mVelocity, elapsedFrames, tileMaps, ignoreStartOverlaps, true, false, damageTypeMask, out collisionResults, true);
                    
                    if (hitTile)
                    {
                        // Only tiles that neither hand damage to an NPC nor take this damage type
                        // count as plain walls for the impact result.
                        if (!tileMaps.GetHandlesDamageAsNPC(collisionResults.mTileIndex) && !tileMaps.GetDamageableBy(collisionResults.mTileIndex, damageTypeMask))
                        {
                            damageResult |= THDamageResult.HIT_PLAIN_TILE;
                        }
                        
                        hitSomething = true;
                    }

                    mPosition = collisionResults.mNewPosition;
                    mSprite.SetPosition(mPosition);

                    THCollisionResults characterCollisionResults = new THCollisionResults();
                    THDamageResult charDamageResult = mWeapon.ComputeCharacterCollisionAndDamage(mCharacter, mAllegiance, mSprite.GetWorldHitBounds(), ref characterCollisionResults);
                    if (charDamageResult != THDamageResult.NONE)
                    {
                        damageResult |= charDamageResult;
                        collisionResults = characterCollisionResults;
                        // A character the hit kills does not stop the projectile; any other result
                        // snaps it to the contact point and ends the outward leg.
                        if (charDamageResult != THDamageResult.DIED)
                        {
                            //Only kill the gishrus velocity if it didn't kill it
                            mPosition = characterCollisionResults.mCollisionPos;
                            mSprite.SetPosition(mPosition);
                            hitTile = true;
                            hitSomething = true;
                        }
                    }

                    // hitTile is also set for character hits, so both play an impact at the
                    // collision point.
                    if (hitTile)
                    {
                        playedImpactEffect = mWeapon.PlayImpact(collisionResults.mCollisionPos, damageResult, mCharacter, collisionResults.mCharacter);
                    }

                    if (hitSomething)
                    {
                        // After a hit, holding the action returns in turbo; otherwise it stops and
                        // returns normally.
                        if (hero.GetInput().ActionDown(inputAction))
                        {
                            BeginTurbo();
                        }
                        else
                        {
                            mVelocity = Vector2.Zero;
                            mState = THGishruState.RETURNING;
                        }
                    }
                    break;
                case THGishruState.RETURNING:
                    
                    float speed;
                    // The cap is TURBO_SPEED (6) in turbo, else the weapon's projectile speed; the
                    // rubber-band speed climbs toward it by mRubberBandAcceleration per frame.
                    if (mTurbo)
                    {
                        speed = TURBO_SPEED;
                    }
                    else
                    {
                        speed = mWeapon.GetProjectileSpeed();
                    }
                    mRubberBandSpeed += mRubberBandAcceleration * elapsedFrames;
                    if (mRubberBandSpeed > speed)
                    {
                        mRubberBandSpeed = speed;
                    }
                    Vector2 toMuzzle = mCharacter.GetSprite().GetAttachmentPoint("Weapon") - mPosition;
                    float distanceToMuzzle = toMuzzle.Length();
                    // Caught when within one frame's travel at the cap of the weapon point, e.g.
                    // within 6 units in turbo.
                    if (distanceToMuzzle <= speed)
                    {
                        Die();
                    }
                    else
                    {
                        Vector2 toMuzzleDir = toMuzzle / distanceToMuzzle;
                        if(mTurbo)
                        {
                            Vector2 rubberBandForce = toMuzzleDir * mRubberBandSpeed;
                            Vector2 gravitationalAccel = toMuzzleDir * GRAVITATIONAL_ACCELERATION;
                            Vector2 gravitationalVelocity = mVelocity + gravitationalAccel * elapsedFrames;
                            Vector2 inputDirection = Vector2.Zero;
                            float inputAmount = 0;
                            // Steering input is read only while LockPosition is held.
                            if (hero.GetInput().ActionDown(THInputActions.LockPosition))
                            {
                                hero.GetInput().GetCombinedDirectionalAmount(out inputDirection, out inputAmount);
                            }

                            if (inputAmount > 0)
                            {
                                // Blend weight is |dot|^1.2: steering straight toward or away from
                                // the hero gives 1 and the path heads home, perpendicular steering
                                // gives 0 and follows the input; a dot of 0.5 gives about 0.435.
                                float angleDif = Math.Abs(Vector2.Dot(inputDirection, toMuzzleDir));
                                angleDif = (float)Math.Pow(angleDif, 1.2);
                                Vector2 newDir = Vector2.Lerp(inputDirection, toMuzzleDir, angleDif);
                                newDir.Normalize();
                                float controlledSpeed = TURBO_SPEED;
                                Vector2 controlledVelocity = newDir * controlledSpeed;

                                // 90% steered velocity at TURBO_SPEED plus 10% rubber-band pull.
                                mVelocity =  (rubberBandForce * (1 - USER_PERCENT)) + (controlledVelocity * USER_PERCENT);
                                
                            }
                            else
                            {
                                // Unsteered, it keeps 95% of its previous velocity plus gravity
                                // and 5% of the direct pull, so it curves in rather than snapping
                                // toward the hero.
                                mVelocity = (rubberBandForce * (1 - GRAVITATIONAL_PERCENT)) + (gravitationalVelocity * GRAVITATIONAL_PERCENT);
                            }

                            float mag = mVelocity.Length();
                            // Caps turbo velocity at the speed cap while keeping its direction.
                            if(mag > speed)
                            {
                                mVelocity /= mag;
                                mVelocity *= speed;
                            }

                            
                        }
                        else
                        {
                            // Outside turbo it heads straight home at the rubber-band speed.
                            mVelocity = toMuzzleDir * mRubberBandSpeed;
                        }

                        mPosition += mVelocity * elapsedFrames;
                        mSprite.SetPosition(mPosition);
                        
                    }

                    break;
            }


            // These steps run after either state's movement.
            mSprite.Update(elapsedFrames);

            THCollidable worldHitBounds = mSprite.GetWorldHitBounds();

            // The current hit bounds also skewer tiles and deal area damage each frame, on top of
            // the collision hits above.
            damageResult |= mWeapon.SkewerTilesInBounds(worldHitBounds);

            
            
            damageResult |= mWeapon.ComputeAOECharacterCollisionAndDamage(mCharacter, mAllegiance, worldHitBounds);

            // A general impact plays at the projectile only if damage happened and no collision
            // impact already played this frame.
            if(damageResult != THDamageResult.NONE && !playedImpactEffect)
            {
                mWeapon.PlayImpact(mPosition, damageResult, mCharacter, null);
            }

            THParticleSpawner spawner = mGishru.GetSpawner();
            // In turbo the spawner emits from the projectile with its velocity and the turbo sound
            // follows it; otherwise the spawner is off and the fire sound plays every 12 frames.
            if (mTurbo)
            {
                spawner.SetEmissionScale(1);
                spawner.SetPosition(mPosition);
                spawner.SetVelocity(mVelocity);

                mGishru.GetTurboSound().SetPosition(mPosition);
            }
            else
            {
                mWooshFrameCount -= elapsedFrames;
                if(mWooshFrameCount <= 0)
                {
                    mWeapon.GetFireSoundEffect().Play(mPosition);
                    mWooshFrameCount = FRAMES_PER_WHOOSH;
                }
                spawner.SetEmissionScale(0);
            }
        }
    }
}
